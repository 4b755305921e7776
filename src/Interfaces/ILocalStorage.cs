/*
 * Storage contract covering secure key-chain strings, images saved to and loaded from disk, and
 * plain string, int, float and bool values by key. It also provides the documents folder path and
 * a way to set the default user agent.
 */
using System.Threading.Tasks;
using BeldaTra.Core;
using BeldaTra.Misc;
using BeldaTra.Pages;

using Xamarin.Forms;

namespace BeldaTra.Interfaces
{
	public interface ILocalStorage
	{
		// Secure Key Chain
		void SaveStringSecure(string data, string key);

		string GetStringSecure(string key);

		void RemoveSecure(string key);

		/// <summary>
		/// Returns a Task because saving completes asynchronously, and scaleDown asks for a smaller
		/// stored image.
		/// </summary>
		Task<string> SaveImageToDisk(ImageSource source, string filename, bool scaleDown);

		ImageSource GetImageFromDisk(string filename);

		/// <summary>
		/// Named for clearing the key chain, where the secure values saved above are kept.
		/// </summary>
		void DeleteAllInKeychain();

		string GetStringForKey(string key);

		void SaveString(string data, string key);

		int GetIntForKey(string key);

		void SaveInt(int data, string key);

		float GetFloatForKey(string key);

		void SaveFloat(float data, string key);

		bool GetBoolForKey(string key);

		void SaveBool(bool data, string key);

		string PathToDocumentFolder();

		void DeleteDataForKey(string key);

		void SetDefaultUserAgent(string userAgent);
	}
}
