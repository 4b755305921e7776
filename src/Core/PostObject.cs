/*
 * Holds one post's text, timestamps and IDs, and turns them into JSON with Newtonsoft, whose
 * output keys are the public property names exactly as written.
 */
using System;
using Newtonsoft.Json;

namespace BeldaTra.Core
{
    public class PostObject
    {
        public PostObject(string d, string readable, string timestamp, string id = null)
        {
            details = d;
            publish_timestamp = timestamp;
            publish_date_readable = readable;
            post_id = id;
        }

        public string publish_timestamp
        {
            get;
            set;
        }

        public string publish_date_readable
        {
            get;
            set;
        }

        // Post ID
        public string post_id
        {
            get;
            set;
        }

        // Description of this post
        public string details
        {
            get;
            set;
        }

        // Deleted google id
        public string delete_gpost_id
        {
            get;
            set;
        }

        /// <summary>
        /// Moves the post into delete mode: the former ID goes into delete_gpost_id and post_id
        /// becomes null, so the next JsonEncode sends the old ID only under the delete field.
        /// </summary>
        public void SetFormerGPostID(string id)
        {
            delete_gpost_id = id;
            post_id = null;
        }

        public string JsonEncode()
        {
            // Rewrites details on the object itself, so the change persists after the call; a null
            // details throws here.
            details = details.Replace("\\n","n");
            return JsonConvert.SerializeObject(this);
        }
    }
}
