/*
 * Data shapes for a versioned list of news entries, each with an id, title, body, category and
 * publication time.
 */
namespace Eltelin
{
	public class NewsItem
	{
		public string id { get; set; }
		public string title { get; set; }
		public string body { get; set; }
		public string category { get; set; }
		public string published_at { get; set; }
	}

	public class NewsFeed
	{
		public int version { get; set; }
		public NewsItem[] entries { get; set; }
	}
}
