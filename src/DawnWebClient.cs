using System.Net;

namespace Dawn
{
	/// <summary>
	/// A custom WebClient that adds a user agent header to requests.
	/// </summary>
	public class DawnWebClient : WebClient
	{
		public string UserAgent { get; set; }

		public DawnWebClient()
		{
			UserAgent = Constants.UserAgent;
			Encoding = System.Text.Encoding.UTF8;
		}

		protected override WebRequest GetWebRequest(System.Uri address)
		{
			var req = base.GetWebRequest(address) as HttpWebRequest;
			if (req != null)
			{
				req.UserAgent = UserAgent;
			}
			return req;
		}
	}
}
