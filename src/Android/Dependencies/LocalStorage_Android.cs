/*
 * Implements ILocalStorage on Android and registers it with the Xamarin.Forms DependencyService,
 * so shared code reaches it through DependencyService.Get. Every key-value call opens its
 * SharedPreferences file through App.AndroidMainActivity and writes with Commit, which stores the
 * change before returning. Reads fall back to null, 0 or false for a missing key, and image files
 * are placed under PathToDocumentFolder.
 */
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms;
using BeldaTra.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.LocalStorage_Android))]
namespace BeldaTra.Android.Dependencies
{
    /// <summary>
    /// Secure keys and plain settings are two SharedPreferences files; documents and images live
    /// in the app's files folder.
    /// </summary>
    public class LocalStorage_Android : ILocalStorage
    {
        public LocalStorage_Android()
        {
        }

        /// <summary>
        /// Opened anew through the main activity on each access, so App.AndroidMainActivity must be
        /// set before any method here runs.
        /// </summary>
        ISharedPreferences Secure
        {
            get { return App.AndroidMainActivity.GetSharedPreferences("secure_store", FileCreationMode.Private); }
        }

        ISharedPreferences Settings
        {
            get { return App.AndroidMainActivity.GetSharedPreferences("settings", FileCreationMode.Private); }
        }

        public void SaveStringSecure(string data, string key)
        {
            Secure.Edit().PutString(key, data).Commit();
        }

        public string GetStringSecure(string key)
        {
            // Null when the key was never saved or has been removed.
            return Secure.GetString(key, null);
        }

        public void RemoveSecure(string key)
        {
            Secure.Edit().Remove(key).Commit();
        }

        public void DeleteAllInKeychain()
        {
            // Clears only the secure_store file; values kept through SaveString and the other
            // Settings methods stay.
            Secure.Edit().Clear().Commit();
        }

        public async Task<string> SaveImageToDisk(ImageSource source, string filename, bool scaleDown)
        {
            // An existing file of the same name is replaced on either path below.
            string path = Path.Combine(PathToDocumentFolder(), filename);
            // A stream source is read and copied into the new file; any other source is taken as a
            // FileImageSource and its file is copied with overwrite on.
            var streamSource = source as StreamImageSource;
            if (streamSource != null)
            {
                using (var stream = await streamSource.Stream(System.Threading.CancellationToken.None))
                using (var file = File.Create(path))
                {
                    await stream.CopyToAsync(file);
                }
            }
            else
            {
                File.Copy(((FileImageSource)source).File, path, true);
            }
            return path;
        }

        public ImageSource GetImageFromDisk(string filename)
        {
            // Only builds the source from the path; whether the file exists is not checked here.
            return ImageSource.FromFile(Path.Combine(PathToDocumentFolder(), filename));
        }

        public string GetStringForKey(string key)
        {
            return Settings.GetString(key, null);
        }

        public void SaveString(string data, string key)
        {
            Settings.Edit().PutString(key, data).Commit();
        }

        public int GetIntForKey(string key)
        {
            return Settings.GetInt(key, 0);
        }

        public void SaveInt(int data, string key)
        {
            Settings.Edit().PutInt(key, data).Commit();
        }

        public float GetFloatForKey(string key)
        {
            return Settings.GetFloat(key, 0);
        }

        public void SaveFloat(float data, string key)
        {
            Settings.Edit().PutFloat(key, data).Commit();
        }

        public bool GetBoolForKey(string key)
        {
            return Settings.GetBoolean(key, false);
        }

        public void SaveBool(bool data, string key)
        {
            Settings.Edit().PutBoolean(key, data).Commit();
        }

        /// <summary>
        /// Ends with a separator, since callers append file names to it directly.
        /// </summary>
        public string PathToDocumentFolder()
        {
            return App.AndroidMainActivity.FilesDir.AbsolutePath + "/";
        }

        public void DeleteDataForKey(string key)
        {
            Settings.Edit().Remove(key).Commit();
        }

        public void SetDefaultUserAgent(string userAgent)
        {
            // Kept in the settings file under USER_AGENT, so GetStringForKey("USER_AGENT") reads
            // it back.
            Settings.Edit().PutString("USER_AGENT", userAgent).Commit();
        }
    }
}
