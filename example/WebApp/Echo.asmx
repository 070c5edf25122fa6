<%@ WebService Language="C#" Class="Echo" %>
using System.Web;
using System.Web.Services;

/// <summary>
/// Answers with the Access Manager headers that the request carried.
/// </summary>
[WebService(Namespace = "urn:amnet-example")]
public class Echo : WebService
{
	[WebMethod]
	public string Headers()
	{
		string reply = "";
		foreach (string name in new string[] { "iv-user", "iv-creds", "via", "Authorization" })
		{
			reply += name + "=" + HttpContext.Current.Request.Headers[name] + "\n";
		}
		return reply;
	}
}
