/*
 * Fills a news panel and an image carousel from two remote XML feeds when the component wakes.
 * Awake starts two coroutines. Each waits on a WWW download and parses the text if the download
 * succeeds. RSS items whose category matches become button entries under the news panel. Each
 * carousel image URL is fetched with its own WebClient, and finished images are passed through
 * MainThreadCaller to the CarouselManager on carouselPanel. Parse errors are logged as warnings,
 * and failed downloads are skipped without a message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using UnityEngine;


public class Starter : MonoBehaviour 
{
	public GameObject rssEntry;
	public GameObject newsPanel;
	public GameObject carouselPanel;
	/// <summary>
	/// Each accepted RSS item decrements this field. With 5, the loop stops after the fifth
	/// accepted item. With 0 or less it never reaches zero, so every matching item is added.
	/// </summary>
	public int numberOfFeeds = 5;
	
	private void Awake()
	{
		// The two coroutines run independently, so either panel may fill first.
		StartCoroutine(DownloadRSSAndCreatePanel());
		StartCoroutine(DownloadCarouselAndCreatePanel());
    }
	
	
	
	#region CAROUSEL
	private IEnumerator DownloadCarouselAndCreatePanel()
	{
		using( WWW carousel = new WWW( "http://gamesite-net.example/carousel.xml" ) )
		{
			yield return carousel;
			
			// On a download error, nothing is built or logged.
			if (carousel.error == null)
				CreateCarousel(carousel.text);
		}
	}

	private void CreateCarousel(string text)
	{
		try
		{
			XmlDocument xmlData = new XmlDocument();
			// With no resolver, loading the XML does not fetch any external resources it refers
			// to.
			xmlData.XmlResolver = null;
			xmlData.LoadXml(text);
			
			XmlNodeList xmlItems = xmlData.SelectNodes("//image");
			foreach (XmlNode node in xmlItems)
			{
				DownloadCarouselImage(node);
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("impossible to download carousel xml file");		
			Debug.LogWarning(ex.Message);
		}
	}

	private void DownloadCarouselImage(XmlNode node)
	{
		string url = node.SelectSingleNode("url").InnerText;
		WebClient webClient = new WebClient();
		// The lambda captures the node so that the completion handler can read its link element
		// later.
		webClient.DownloadDataCompleted += (sender, e) => DownloadComplete(sender, e, node); 
		webClient.DownloadDataAsync(new Uri(url));				
	}

	private void DownloadComplete(object sender, DownloadDataCompletedEventArgs e, XmlNode node)
	{
		// Disposal happens whether or not the download failed, and failures are dropped without a
		// message.
		WebClient wc = (WebClient)sender;
		if (e.Error == null)
		{
		 	// need to transfer image to main thread, unity only allow to use UI object from main thread
	        	MainThreadCaller.Instance.PushAction(() => 
			{
				CarouselManager manager = carouselPanel.GetComponent<CarouselManager>();
				Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				tex.LoadImage(e.Result);
				manager.AddImage(tex, node.SelectSingleNode("link").InnerText);	
			});
		}
		wc.Dispose();
    }
	#endregion

	#region RSS
	private IEnumerator DownloadRSSAndCreatePanel()
	{
		using( WWW rss = new WWW( "http://gamesite.example/feed/" ) )
		{
			yield return rss;
			
			if (rss.error == null)
				CreateRSS(rss.text);
		}
	}

	private void CreateRSS(string text)
	{
		try
		{
			XmlDocument xmlData = new XmlDocument();
			xmlData.XmlResolver = null;
			xmlData.LoadXml(text);
			XmlNodeList xmlItems = xmlData.SelectNodes("//item");
			
			UIGrid grid = newsPanel.GetComponent<UIGrid>();
			
			foreach (XmlNode node in xmlItems)
			{
				XmlNodeList categories = node.SelectNodes("category");
				bool goodCategory = false;
				foreach(XmlNode cat in categories)
				{
					string innerText = cat.InnerText.Trim();
					// An item is accepted if any of its categories contains one of the three
					// phrases, so "Latest News" counts as a match.
					if (innerText.Contains("News") || innerText.Contains("New Releases") || innerText.Contains("Coming Soon") )
					{	
						goodCategory = true;
						break;
					}
				}
				if (!goodCategory)
					continue;

				GameObject go = Instantiate(rssEntry) as GameObject;
				// Setting parent keeps the world scale, so the local scale is reset to one
				// afterwards.
				go.transform.parent = newsPanel.transform;
				go.transform.localScale = Vector3.one;
				RSSButton rssButton = go.GetComponentInChildren<RSSButton>();
				
				rssButton.title.text = 			DecodeHtmlChars(node.SelectSingleNode("title").InnerText);
				rssButton.body.text = 			DecodeHtmlChars(node.SelectSingleNode("description").InnerText);
				OpenOnClick open = go.GetComponentInChildren<OpenOnClick>();
				open.url = node.SelectSingleNode("link").InnerText;
				if (--numberOfFeeds == 0)
					break;

			}
			// The grid is only laid out after all entries are added. An exception skips this step.
			grid.Reposition();
		}
		catch (Exception ex)
		{
			Debug.LogWarning("impossible to download carousel xml file");		
			Debug.LogWarning(ex.Message);
		}
	}

	string DecodeHtmlChars(string source)
	{
		// Only decimal references are decoded. For example, "a&#39;b" splits to "a" and "39;b",
		// which rejoin as "a'b".
		string[] pieces = source.Split(new[]{"&#"}, StringSplitOptions.None);

	 	// Index 0 is the text before the first "&#", so it is kept as it is.
	 	for (var i = 1; i < pieces.Length; i++)
	 	{
			var index = pieces[i].IndexOf(';');
			// Without a semicolon there is no complete reference, so the split prefix is put back.
			if (index < 0)
			{
				pieces[i] = "&#" + pieces[i];
				continue;
			}
			string num = pieces[i].Substring(0, index);

			try
			{
				// A hex form such as "x27" throws here, and a value outside the char range throws
				// in ToChar. In both cases the catch keeps the piece.
				int value = Convert.ToInt32(num, 10);
				pieces[i] = Convert.ToChar(value) + pieces[i].Substring(index + 1);
	    	}
			catch{ pieces[i] = "&#" + pieces[i]; } // keep an invalid piece as it was
	 	}
		
		return string.Join(string.Empty, pieces);
	}
	#endregion
}
