/*
 * Models for grouped idea lists. IdeaData holds one idea's fields; they are set once in the
 * constructor and are read-only from outside. IdeaDataCollection is an observable list of ideas
 * with a title. IdeasTableGroup is an observable list of such collections. BlankGroup builds a
 * group holding one placeholder entry.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BeldaTra.Misc
{
    public class IdeaData
    {
        /// <summary>
        /// When postTime is omitted it defaults to new DateTime(), which is DateTime.MinValue. The
        /// id argument is stored as StoryfactoryId.
        /// </summary>
        public IdeaData(string imageUrl, string image, string twText, string fbText, string title, int id, bool isGeneral, int index, DateTime postTime = new DateTime())
		{
            ImageUrl = imageUrl;
            Image = image;
            TwitterText = twText;
            FacebookText = fbText;
            Title = title;
            StoryfactoryId = id;
            SuggestedPostTime = postTime;
            IsGeneralIdea = isGeneral;
            Index = index;
        }
        public string ImageUrl {get; private set;}
        public string Image { get; private set; }
        public string TwitterText { get; private set; }
        public string FacebookText { get; private set; }
        public string Title { get; private set; }
        public int StoryfactoryId { get; private set; }
        public DateTime SuggestedPostTime { get; private set; }
        public bool IsGeneralIdea {get; private set;}
		public int Index { get; private set; }

        public Color DetailColor
        {
            get
            {
                // Always the same gray, parsed from hex on each read.
                return Color.FromHex("999999");
            }
        }
    }

    public class IdeasTableGroup : System.Collections.ObjectModel.ObservableCollection<IdeaDataCollection>
    {
        public IdeasTableGroup() { }

		public static IdeasTableGroup BlankGroup()
		{
			var g = new IdeasTableGroup ();
			// The placeholder is a single IdeaData with all strings null, id -1, index 0 and the
			// default post time, under an empty title.
			var blank = new IdeaDataCollection (string.Empty, new List<IdeaData> (new[]{new IdeaData (null, null, null, null, null, -1, false, 0)}));
			g.Add (blank);
			return g;
		}
    }


    public class IdeaDataCollection : System.Collections.ObjectModel.ObservableCollection<IdeaData>
    {
        public IdeaDataCollection(string title, List<IdeaData> listItems)
        {
            LongTitle = title;
            // Items are added one at a time, so each Add raises CollectionChanged during
            // construction. A null list throws here.
            foreach (var post in listItems)
            {
                Add(post);
            }
        }

        public string LongTitle { get; private set; }
    }
}
