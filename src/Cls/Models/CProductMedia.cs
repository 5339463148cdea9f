namespace Cls;

public class CProductMedia
{
	/// <summary>"img" or "video".</summary>
	public string Type { get; set; } = "";
	public string Url { get; set; } = "";
	/// <summary>The preview image of a video.</summary>
	public string Thumbnail { get; set; } = "";
}
