// Stand-in for XLabs (XLabs.Forms controls and XLabs.Enums), a library no package registry
// serves any more: only the types and members the app calls.
using Xamarin.Forms;

namespace XLabs.Enums
{
    /// <summary>Where an ImageButton draws its image relative to its text.</summary>
    public enum ImageOrientation
    {
        ImageToLeft = 0,
        ImageOnTop = 1,
        ImageToRight = 2,
        ImageOnBottom = 3,
        ImageCentered = 4,
    }
}

namespace XLabs.Forms.Controls
{
    /// <summary>A Button that shows an image (Source) of a requested size beside or above its text.</summary>
    public class ImageButton : Button
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(ImageButton), null);
        public static readonly BindableProperty ImageWidthRequestProperty =
            BindableProperty.Create(nameof(ImageWidthRequest), typeof(int), typeof(ImageButton), 0);
        public static readonly BindableProperty ImageHeightRequestProperty =
            BindableProperty.Create(nameof(ImageHeightRequest), typeof(int), typeof(ImageButton), 0);
        public static readonly BindableProperty OrientationProperty =
            BindableProperty.Create(nameof(Orientation), typeof(XLabs.Enums.ImageOrientation), typeof(ImageButton), XLabs.Enums.ImageOrientation.ImageToLeft);

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public int ImageWidthRequest
        {
            get { return (int)GetValue(ImageWidthRequestProperty); }
            set { SetValue(ImageWidthRequestProperty, value); }
        }

        public int ImageHeightRequest
        {
            get { return (int)GetValue(ImageHeightRequestProperty); }
            set { SetValue(ImageHeightRequestProperty, value); }
        }

        public XLabs.Enums.ImageOrientation Orientation
        {
            get { return (XLabs.Enums.ImageOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
    }

    /// <summary>An EntryCell whose text can be masked as a password.</summary>
    public class ExtendedEntryCell : EntryCell
    {
        public static readonly BindableProperty IsPasswordProperty =
            BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(ExtendedEntryCell), false);

        public bool IsPassword
        {
            get { return (bool)GetValue(IsPasswordProperty); }
            set { SetValue(IsPasswordProperty, value); }
        }
    }
}
