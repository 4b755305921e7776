/*
 * Plain data holders describing an add-on and the fields a user may edit on it, with no behaviour
 * beyond default construction.
 */
using Newtonsoft.Json;

namespace BeldaTra.Misc
{
	/// <summary>
	/// Meta data for an editable field __only__.
	/// </summary>
	public class HubEditable
	{
		public HubEditable() {
		}

		public string DisplayName {get;set;}
		/// <summary>
		/// Holds the field's current value, not a fixed default, since the edit page writes typed
		/// text into it.
		/// </summary>
		public string DefaultValue {get;set;}
		public string DbFieldName {get;set;}
		public string InputType {get;set;}
	}

	public class HubAddon
	{
		public HubAddon() {
		}

		public string Enabler {get;set;}
		public bool State {get;set;}
		public string Name {get;set;}
		public string Tagline {get;set;}
		public string ShortName {get;set;}
		public HubEditable[] Editables {get;set;}
	}
}
