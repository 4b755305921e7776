/*
 * Shows a list of time-zone labels and saves the matching entry from a parallel data array under
 * USER_DEFAULT_TIMEZONE in local storage. The user can tap a row, or use the Default toolbar item,
 * which saves the device's local zone ID instead. Either way the parent SettingsTab is told to
 * reload and this page is popped.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
    public class AndroidTimeZonePicker : PerformantContentPage
    {
        private AbsoluteLayout layout;
        private string[] timeZones;
        private string[] timeData;
        private SettingsTab parentView;
        public AndroidTimeZonePicker(string[] timezones, string[] tzData, SettingsTab parent)
        {
            // The lambda reads parentView only when tapped, which is after the constructor has
            // assigned it further down.
            ToolbarItems.Add(new ToolbarItem("Default (" + TimeZoneInfo.Local.StandardName + ")", null, () => 
                {
                    DependencyService.Get<ILocalStorage>().SaveString(TimeZoneInfo.Local.Id, "USER_DEFAULT_TIMEZONE");
                    parentView.ForceReload();
                    Navigation.PopAsync();
                }));
            parentView = parent;
            timeData = tzData;
            Title = "Cancel";
            timeZones = timezones;

            layout = new AbsoluteLayout();

            BoxView bg = new BoxView();
            bg.Color = Color.White;

            ListView lv = new ListView();
            lv.ItemsSource = timeZones;
            lv.ItemTapped += TimeZoneSelected;

            layout.Children.Add(bg);
            layout.Children.Add(lv);
            // The list takes the top 90% of the screen height, over a full-screen white
            // background.
            AbsoluteLayout.SetLayoutBounds(lv, new Rectangle(0, 0, Core.Display.Size.Width, Core.Display.Size.Height * 0.9f));
            AbsoluteLayout.SetLayoutBounds(bg, new Rectangle(0, 0, Core.Display.Size.Width, Core.Display.Size.Height));


            Content = layout;
        }

        private void TimeZoneSelected(object sender, ItemTappedEventArgs e)
        {
            string selected = e.Item.ToString();
            int index = 0;
            // timeData is indexed by position in timeZones, so both arrays must line up; if no
            // label matches, index stays 0 and the first entry is saved.
            for (int i = 0; i < timeZones.Length; i++)
            {
                if (selected == timeZones[i])
                {
                    index = i;
                    break;
                }
            }

            DependencyService.Get<ILocalStorage>().SaveString(timeData[index], "USER_DEFAULT_TIMEZONE");
            parentView.ForceReload();
            Navigation.PopAsync();
        }
    }
}
