// Stand-in for the vendor's traffic web service and camera image server, which can't be had here.
// It answers the SOAP calls ServiceManager makes and serves a drawn picture for each camera, from
// the data in traffic.xml. As a licence server it always answers "not registered"; a user's trial
// starts at the first call with that user hash and lasts the days given on the command line.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace TrafficServices
{
	public class Server
	{
		const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
		const string ServiceNamespace = "http://tempuri.org/";

		XmlDocument data = new XmlDocument();
		int trialDays;
		Hashtable trialStarts = new Hashtable();
		HttpListener listener = new HttpListener();

		/// <summary>
		/// Usage: TrafficServices.exe port [trialDays]
		/// </summary>
		public static void Main(string[] args)
		{
			Server server = new Server(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 30);
			Console.WriteLine("Traffic services stand-in listening on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(int port, int trialDays)
		{
			this.trialDays = trialDays;
			data.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "traffic.xml"));
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(new ThreadStart(Listen)) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		void Listen()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(new WaitCallback(Handle), context);
			}
		}

		void Handle(object state)
		{
			HttpListenerContext context = (HttpListenerContext)state;
			try
			{
				if (context.Request.HttpMethod == "POST")
					AnswerSoap(context);
				else
					AnswerImage(context);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				context.Response.StatusCode = 500;
			}
			context.Response.Close();
		}

		void AnswerSoap(HttpListenerContext context)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlElement call = (XmlElement)request.GetElementsByTagName("Body", SoapNamespace)[0].SelectSingleNode("*");
			string method = call.LocalName;
			string result;
			switch (method)
			{
				case "RefreshSubscriptions":
					result = Subscriptions();
					break;
				case "RefreshImages":
					result = Images(Parameter(call, "userHash"), Parameter(call, "subscriptionsToSubscribeTo"), context.Request.Url.Authority);
					break;
				case "CheckVersionDate":
					result = data.DocumentElement.GetAttribute("versionDate");
					break;
				case "CheckUser":
					result = UserStatus(Parameter(call, "userHash").Split('^')[0]);
					break;
				case "RegisterUserWithStatus":
					result = UserStatus(Parameter(call, "userHash"));
					break;
				default:
					Reply(context, 500, "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Unknown method " + method + "</faultstring></soap:Fault>");
					return;
			}
			StringBuilder body = new StringBuilder();
			XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { OmitXmlDeclaration = true });
			writer.WriteStartElement(method + "Response", ServiceNamespace);
			writer.WriteElementString(method + "Result", ServiceNamespace, result);
			writer.WriteEndElement();
			writer.Close();
			Reply(context, 200, body.ToString());
		}

		static string Parameter(XmlElement call, string name)
		{
			XmlNode node = call.SelectSingleNode("*[local-name()='" + name + "']");
			return node == null ? "" : node.InnerText;
		}

		static void Reply(HttpListenerContext context, int status, string body)
		{
			byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\""
				+ SoapNamespace + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
			context.Response.StatusCode = status;
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The city list: each group with the names of its cities.
		/// </summary>
		string Subscriptions()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("subscriptions");
			root.SetAttribute("lastUpdated", DateTime.Now.ToString("s"));
			root.SetAttribute("lastSelected", "");
			doc.AppendChild(root);
			foreach (XmlElement group in data.DocumentElement.SelectNodes("subscriptionGroup"))
			{
				XmlElement groupElement = doc.CreateElement("subscriptionGroup");
				groupElement.SetAttribute("name", group.GetAttribute("name"));
				foreach (XmlElement city in group.SelectNodes("subscription"))
				{
					XmlElement cityElement = doc.CreateElement("subscription");
					cityElement.SetAttribute("name", city.GetAttribute("name"));
					groupElement.AppendChild(cityElement);
				}
				root.AppendChild(groupElement);
			}
			return doc.OuterXml;
		}

		/// <summary>
		/// The cameras of the cities named in the activeSubscriptions XML, one group per city, with
		/// the user's status; once the trial has ended, the status alone.
		/// </summary>
		string Images(string userHash, string activeSubscriptions, string authority)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("images");
			root.SetAttribute("lastUpdated", DateTime.Now.ToString("s"));
			root.SetAttribute("schemaVersion", "1.0");
			doc.AppendChild(root);
			DateTime expiresOn = TrialExpiration(userHash);
			if (DateTime.Now < expiresOn)
			{
				XmlDocument active = new XmlDocument();
				active.LoadXml(activeSubscriptions);
				foreach (XmlElement subscribed in active.DocumentElement.SelectNodes("subscribed"))
				{
					foreach (XmlElement city in data.DocumentElement.SelectNodes("subscriptionGroup/subscription"))
					{
						if (city.GetAttribute("name") == subscribed.GetAttribute("name"))
							root.AppendChild(CopyGroup(doc, city, authority));
					}
				}
			}
			XmlDocument status = new XmlDocument();
			status.LoadXml(UserStatus(userHash));
			root.AppendChild(doc.ImportNode(status.DocumentElement, true));
			return doc.OuterXml;
		}

		static XmlElement CopyGroup(XmlDocument doc, XmlElement source, string authority)
		{
			XmlElement group = doc.CreateElement("group");
			group.SetAttribute("name", source.GetAttribute("name"));
			foreach (XmlElement child in source.SelectNodes("group|image"))
			{
				if (child.Name == "group")
				{
					group.AppendChild(CopyGroup(doc, child, authority));
				}
				else
				{
					XmlElement image = doc.CreateElement("image");
					image.SetAttribute("name", child.GetAttribute("name"));
					image.InnerText = "http://" + authority + "/camera/" + Uri.EscapeDataString(child.GetAttribute("name"));
					group.AppendChild(image);
				}
			}
			return group;
		}

		string UserStatus(string userHash)
		{
			return "<userStatus><registered>false</registered><expiresOn>"
				+ TrialExpiration(userHash).ToString("s") + "</expiresOn></userStatus>";
		}

		DateTime TrialExpiration(string userHash)
		{
			lock (trialStarts)
			{
				if (!trialStarts.Contains(userHash))
					trialStarts[userHash] = DateTime.Now;
				return ((DateTime)trialStarts[userHash]).AddDays(trialDays);
			}
		}

		/// <summary>
		/// A picture of the camera named in the URL, drawn for this request with the time.
		/// </summary>
		void AnswerImage(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			string name = path.StartsWith("/camera/") ? Uri.UnescapeDataString(path.Substring(8)) : null;
			if (name == null || data.SelectSingleNode("//image[@name=" + XPathLiteral(name) + "]") == null)
			{
				context.Response.StatusCode = 404;
				return;
			}
			MemoryStream png = new MemoryStream();
			using (Bitmap bitmap = new Bitmap(320, 240))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			using (Font font = new Font(FontFamily.GenericSansSerif, 14))
			{
				graphics.Clear(Color.SteelBlue);
				graphics.FillRectangle(Brushes.DimGray, 0, 150, 320, 40);
				graphics.DrawString(name, font, Brushes.White, 8, 8);
				graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), font, Brushes.Yellow, 8, 40);
				bitmap.Save(png, ImageFormat.Png);
			}
			context.Response.ContentType = "image/png";
			context.Response.ContentLength64 = png.Length;
			context.Response.OutputStream.Write(png.GetBuffer(), 0, (int)png.Length);
		}

		static string XPathLiteral(string text)
		{
			return text.Contains("'") ? "\"" + text + "\"" : "'" + text + "'";
		}
	}
}
