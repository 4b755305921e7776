/*
 * A listening-post record that adds comment, like, commenting and source fields to
 * ListeningPostData as plain auto-properties. The full constructor passes only the shared fields
 * to the base class, so the added fields stay at their defaults (false, 0, null) until set.
 */
using System;
using System.Collections.Generic;

namespace BeldaTra.Misc
{
    public class FacebookListeningPostData : ListeningPostData
    {
		public FacebookListeningPostData () {}

		public FacebookListeningPostData(string message, string user, string imageUrl, DateTime created, string userId, List<ListeningPostData> comments) : base (message, user, imageUrl, created, userId, comments) {}

        public bool IsComment
        {
            get;
            set;
        }

        public bool HasLiked
        {
            get;
            set;
        }

        public int NumberOfLikes
        {
            get;
            set;
        }

        public bool CanComment
        {
            get;
            set;
        }

		public string SourcePlatformId
		{
			get;
			set;
		}

        public string SourcePlatform
        {
            get;
            set;
        }

		public string SourceImage
		{
			get;
			set;
		}
    }
}
