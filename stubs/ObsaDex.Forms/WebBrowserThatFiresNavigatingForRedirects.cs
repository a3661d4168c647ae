// Stand-in for the maker's ObsaDex.Forms browser dialog. Mono has no working browser control, so
// this Form fetches each page itself without following redirects: it raises Navigating for the
// first address and for every redirect's target, stops when a handler cancels, and shows a page
// that doesn't redirect as text.
namespace ObsaDex.Forms
{
	using System;
	using System.Net.Http;
	using System.Windows.Forms;

	public class WebBrowserThatFiresNavigatingForRedirects : Form
	{
		readonly TextBox _page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };

		public event WebBrowserNavigatingEventHandler Navigating;

		public WebBrowserThatFiresNavigatingForRedirects()
		{
			Controls.Add(_page);
		}

		public void Navigate(Uri url)
		{
			using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
			{
				while (true)
				{
					var navigating = new WebBrowserNavigatingEventArgs(url, "");
					Navigating?.Invoke(this, navigating);
					if (navigating.Cancel)
						return;

					var response = client.GetAsync(url).Result;
					var location = response.Headers.Location;
					if ((int)response.StatusCode / 100 != 3 || location == null)
					{
						_page.Text = response.Content.ReadAsStringAsync().Result;
						return;
					}
					url = location.IsAbsoluteUri ? location : new Uri(url, location);
				}
			}
		}

		public void HideBrowser()
		{
			_page.Visible = false;
		}
	}
}
