using System.Web.Services;
using System.Web.Services.Protocols;

/// <summary>
/// A web service proxy on the Access Manager base class: its calls are authorized with [AMNET]p on
/// /AMNET/WebServiceProxy/EchoService/host/port and carry the headers that those objects ask for.
/// </summary>
[WebServiceBinding(Name = "EchoService", Namespace = "urn:amnet-example")]
public class EchoProxy : IBM.Taltavel.AccessManager.ASP.Net.SoapHttpClientProtocol
{
	public EchoProxy(string url)
	{
		Url = url;
	}

	[SoapDocumentMethod("urn:amnet-example/Headers")]
	public string Headers()
	{
		return (string)Invoke("Headers", new object[0])[0];
	}
}
