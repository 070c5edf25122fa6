<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.Web.Services3.Security.Tokens" %>
<%
	// Checks a WSE username token as the WSE host does, through the Access Manager token manager.
	UsernameTokenManager manager = new IBM.Taltavel.AccessManager.ASP.Net.UsernameTokenManager();
	UsernameToken token = new UsernameToken(Request.QueryString["user"], Request.QueryString["password"],
		Request.QueryString["hashed"] == null ? PasswordOption.SendPlainText : PasswordOption.SendHashed);
	try
	{
		manager.VerifyToken(token);
		Response.Write("principal: " + token.Principal.GetType().FullName + " " + token.Principal.Identity.Name + "\n");
		Response.Write("thread: " + System.Threading.Thread.CurrentPrincipal.Identity.Name + "\n");
	}
	catch (Exception e)
	{
		Response.Write("refused: " + e.Message);
	}
%>
