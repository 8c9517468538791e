namespace Common
{
	public static class ArtifactsConstants
	{
		public static readonly int MATCH_OVERLAP = 20;		// bytes, overlap between previous and current blocks
		public static readonly int MATCH_OVERLAP_NEGATIVE = -MATCH_OVERLAP;
		public static readonly int MATCH_LENGTH = 62;       // bytes, regex match, this constance shows, how many bytes should be in regex to keep max matches
		/// <summary>
		/// Example: 62 + 20 * 2 = 102 bytes, leaving room for overlap on both sides of the match.
		/// </summary>
		public static readonly int REGEX_TOTAL_BYTES_LENGTH = MATCH_LENGTH + MATCH_OVERLAP * 2;
	}
}
