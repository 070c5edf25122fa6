<%@ Page Language="C#" %>
<%
	// Calls Echo.asmx on this host through the Access Manager proxy base class, as the page's user.
	try
	{
		Response.Write(new EchoProxy("http://" + Request.Url.Host + ":" + Request.Url.Port + "/Echo.asmx").Headers());
	}
	catch (IBM.Taltavel.AccessManager.Core.AccessManagerException e)
	{
		Response.Write("refused: " + e.Message);
	}
%>
