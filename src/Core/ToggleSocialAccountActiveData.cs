namespace BeldaTra.Core
{
	/// <summary>
	/// Body of /toggle_social_account_active; the names are the JSON keys the server reads, as in
	/// the edit_social_account body. active is 1 or 0.
	/// </summary>
	public class ToggleSocialAccountActiveData
	{
		public ToggleSocialAccountActiveData (string platform, string platformId, int active)
		{
			this.platform = platform;
			this.platform_id = platformId;
			this.active = active;
		}

		public string platform { get; set; }

		public string platform_id { get; set; }

		public int active { get; set; }
	}
}
