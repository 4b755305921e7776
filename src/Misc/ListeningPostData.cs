using System.Collections.Generic;
using System;

namespace BeldaTra.Misc
{
    /// <summary>
    /// Class that holds LP information.
    /// </summary>
	public class ListeningPostData
	{
		/// <summary>
		/// Parameterless constructor leaves every property at its default, with Comments null, for
		/// callers that fill fields one by one.
		/// </summary>
		public ListeningPostData () {}

        /// <summary>
        /// Creates a new instance of ListeningPostData.
        /// </summary>
        /// <param name="message">LP message.</param>
        /// <param name="user">LP user.</param>
        /// <param name="imageUrl">Image url.</param>
        /// <param name="created">Created Date.</param>
        /// <param name="comments">List of comments.</param>
		public ListeningPostData(string message, string user, string imageUrl, DateTime created, string userId, List<ListeningPostData> comments)
		{
			PostMessage = message;
			PostUser = user;
			PostPictureUrl = imageUrl;
			CreatedDate = created;
			Comments = comments;
			PostUserId = userId;
		}

		public string Id
		{
			get;
			set;
		}

        public string PostMessage
        {
            get;
            set;
        }

        public string PostUser
        {
            get;
            set;
        }

        public string PostPictureUrl
        {
            get;
            set;
        }

		public string PostUserId
		{
			get;
			set;
		}

		public string PostUserCategory
		{
			get;
			set;
		}

        public DateTime CreatedDate
        {
            get;
            set;
        }

        /// <summary>
        /// A public field rather than a property, and CommentCount is stored separately, so it is
        /// not kept in step with this list's length.
        /// </summary>
        public List<ListeningPostData> Comments;

        public int CommentCount
        {
            get;
            set;
        }
	}
}
