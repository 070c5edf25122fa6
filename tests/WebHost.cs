/*
 * Starts the example web app as a child bash process running start.sh, gives each instance its own
 * HTTP port and a FastCGI port 1000 above it, and blocks in the constructor until the app answers.
 * Get sends one HTTP request to that port and turns any answer, error statuses included, into a
 * Response, while a request that gets no answer yields Status 0. Deploy and Trace point into the
 * per-port directory under /tmp. Dispose sends SIGTERM to the script and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace IBM.Taltavel.AccessManager.Tests
{
	/// <summary>
	/// The example web app started with example/WebApp/start.sh, as its users start it.
	/// </summary>
	public class WebHost : IDisposable
	{
		/// <summary>
		/// Static counter: each new WebHost takes the next port, so hosts started one after another
		/// never share a port; tests run unparallelised, so the increment is not raced.
		/// </summary>
		private static int nextPort = 18480;

		private Process process;

		public readonly int Port;

		public WebHost(string module, string settings, string authMode = "None")
		{
			Port = nextPort++;
			// Walks four directories up from the test output directory to reach the directory that
			// holds example/WebApp.
			string top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
			ProcessStartInfo psi = new ProcessStartInfo("bash", top + "/example/WebApp/start.sh");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["PDADMIN_SEC_MASTER_PASSWORD"] = Store.Password;
			psi.EnvironmentVariables["WEBAPP_PORT"] = Port.ToString();
			// The FastCGI port is the HTTP port plus 1000, so port 18480 gives 19480;
			// LiteInWindowsAuthenticationMode finds the server process by this offset.
			psi.EnvironmentVariables["WEBAPP_FCGI_PORT"] = (Port + 1000).ToString();
			psi.EnvironmentVariables["WEBAPP_MODULE"] = module;
			psi.EnvironmentVariables["WEBAPP_AUTH_MODE"] = authMode;
			psi.EnvironmentVariables["WEBAPP_SETTINGS"] = settings;
			process = Process.Start(psi);
			// Output is read and thrown away so the child's stdout pipe cannot fill up and block
			// the script.
			process.OutputDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			// Polls up to 120 times at 500 ms, about one minute. Status 0 means nothing answered
			// and 502 means nginx is up without its FastCGI backend; any other status, such as a
			// 404 for the missing page, means the app is serving.
			for (int i = 0; i < 120; i++)
			{
				Thread.Sleep(500);
				int status = Get("/NotThere.aspx").Status;
				if (status != 0 && status != 502)
				{
					return;
				}
			}
			throw new Exception("The web host did not start.");
		}

		public string Deploy
		{
			get { return "/tmp/amnet-webapp-" + Port; }
		}

		public string Trace
		{
			get { return File.ReadAllText(Deploy + "/amnet-trace.log"); }
		}

		public Response Get(string path, params string[] headers)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
			req.AllowAutoRedirect = false;
			req.Timeout = 60000;
			// Headers come as name, value pairs; an odd trailing name has no value and is skipped.
			for (int i = 0; i + 1 < headers.Length; i += 2)
			{
				req.Headers[headers[i]] = headers[i + 1];
			}
			HttpWebResponse resp = null;
			try
			{
				resp = (HttpWebResponse)req.GetResponse();
			}
			catch (WebException e)
			{
				// Statuses such as 401, 404 or 502 arrive as a WebException that carries a
				// response, so they are read like a success; only failures with no response, such
				// as a refused connection or a time-out, give Status 0.
				resp = (HttpWebResponse)e.Response;
				if (resp == null)
				{
					return new Response();
				}
			}
			using (resp)
			using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
			{
				Response r = new Response();
				r.Status = (int)resp.StatusCode;
				r.Location = resp.Headers["Location"];
				r.Body = reader.ReadToEnd();
				return r;
			}
		}

		public void Dispose()
		{
			// start.sh stops fastcgi-mono-server4 and nginx on SIGTERM.
			Process.Start("kill", "-TERM " + process.Id).WaitForExit();
			// Waits at most 20 seconds and returns without error if the script is still running.
			process.WaitForExit(20000);
		}

		public static string Basic(string user, string password)
		{
			return "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
		}
	}

	/// <summary>
	/// Body starts empty so a Contains check on a request that got no answer fails as an assertion,
	/// not on a null.
	/// </summary>
	public class Response
	{
		public int Status;
		public string Location;
		public string Body = "";
	}
}
