// Stand-in for the phone (a console program that runs the app): what its screen shows, as text
// lines, and what a finger reaches on it. The renderers the app registers are created here, when
// an element is first shown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using ImageButton = XLabs.Forms.Controls.ImageButton;
using ExtendedEntryCell = XLabs.Forms.Controls.ExtendedEntryCell;

namespace BeldaTra.Device
{
    /// <summary>Something on the screen a finger can reach: Tap runs a tap (null: a tap does nothing),
    /// View gives the native view for long presses and swipes.</summary>
    sealed class Target
    {
        public string Label;
        public Action Tap;
        public Func<AView> View;
        /// <summary>A list row: a swipe up or down on it moves the list.</summary>
        public Action<string> Scroll;
    }

    /// <summary>One reading of the screen.</summary>
    sealed class Screen
    {
        public readonly StringBuilder Text = new StringBuilder();
        public readonly List<Target> Targets = new List<Target>();
        /// <summary>Numbered inputs (input N is Inputs[N - 1]): VisualElements and EntryCells.</summary>
        public readonly List<BindableObject> Inputs = new List<BindableObject>();
        public readonly List<WebView> WebViews = new List<WebView>();
    }

    /// <summary>Reads the screen: the top page (a modal page when one is open), its toolbar and tabs,
    /// every visible element in order, then what is open over it.</summary>
    sealed class ScreenReader
    {
        readonly ConditionalWeakTable<VisualElement, object> tried = new ConditionalWeakTable<VisualElement, object>();
        readonly ConditionalWeakTable<Cell, AView> cellViews = new ConditionalWeakTable<Cell, AView>();
        readonly Dictionary<string, List<string>> webText = new Dictionary<string, List<string>>();
        readonly List<string> problems = new List<string>();
        Screen screen;

        /// <summary>Renderer failures met while reading (the device prints them as errors).</summary>
        public List<string> Problems => problems;

        /// <summary>Web pages are fetched again from the next command on.</summary>
        public void ForgetPages() => webText.Clear();

        public Screen Read()
        {
            screen = new Screen();
            if (DeviceHost.TopActivity == null)
            {
                Line("=== (home screen) ===");
                return screen;
            }
            var app = DeviceHost.Application;
            var main = app?.MainPage;
            var top = main == null ? null : main.Navigation.ModalStack.LastOrDefault() ?? main;
            var chain = new List<Page>();
            for (var p = top; p != null; p = p is NavigationPage n ? n.CurrentPage : p is TabbedPage t ? t.CurrentPage : p is CarouselPage c ? (Page)c.CurrentPage : null)
                chain.Add(p);
            var page = chain.LastOrDefault();
            var title = Enumerable.Reverse(chain).Select(p => p.Title).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
            Line("=== " + (title == "" ? "" : title + " ") + "(" + (page == null ? "no page" : page.GetType().Name) + ") ===");
            foreach (var p in chain) Renderer(p);

            var overlays = DeviceHost.Overlays;
            // While a dialog is open, the page's toolbar, tabs and content are neither printed nor
            // reachable here, though a phone still draws the page behind the dialog.
            if (page != null && !overlays.OfType<Dialog>().Any())
            {
                var tools = chain.SelectMany(p => p.ToolbarItems).Distinct().ToList();
                if (tools.Count > 0)
                {
                    Line("toolbar: " + string.Join(" | ", tools.Select(ToolName)));
                    foreach (var tool in tools)
                    {
                        var item = tool;
                        Touch(ToolName(item), () => { if (item.IsEnabled) ((IMenuItemController)item).Activate(); }, null);
                    }
                }
                var tabs = chain.OfType<TabbedPage>().FirstOrDefault();
                if (tabs != null)
                {
                    Line("tabs: " + string.Join(" | ", tabs.Children.Select(c => (c == tabs.CurrentPage ? "*" : "") + c.Title)));
                    foreach (var child in tabs.Children)
                    {
                        var tab = child;
                        // The current tab is reached last, so a button on its page with the same name comes first.
                        if (tab != tabs.CurrentPage) Touch(tab.Title, () => tabs.CurrentPage = tab, null);
                    }
                }
                if (page is ContentPage content && content.Content != null) Walk(content.Content);
                if (tabs?.CurrentPage != null) Touch(tabs.CurrentPage.Title, () => { }, null);
            }

            foreach (var overlay in overlays) Line(DeviceHost.Describe(overlay));
            foreach (var request in DeviceHost.PendingRequests)
            {
                var action = request.Intent.Action;
                Line("request: " + (action == "android.media.action.IMAGE_CAPTURE" ? "camera"
                    : action == "android.intent.action.PICK" || action == "android.intent.action.GET_CONTENT" ? "photo library" : request.Intent.ToString()));
            }
            return screen;
        }

        /// <summary>Prints the element and what it holds; an element that throws while being read is
        /// left out and its error printed.</summary>
        void Walk(Element element)
        {
            try { WalkCore(element); }
            catch (Exception e) { problems.Add(Message(e)); }
        }

        void WalkCore(Element element)
        {
            var visual = element as VisualElement;
            if (visual != null)
            {
                if (!visual.IsVisible) return;
                Renderer(visual);
            }
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText != null ? label.FormattedText.ToString() : label.Text;
                    if (!string.IsNullOrEmpty(text)) Touch(text, GestureTap(label) ?? CoveringTap(label), Native(label), "label: " + OneLine(text));
                    return;
                case Button button:
                    var name = !string.IsNullOrEmpty(button.Text) ? button.Text : ImageName((button as ImageButton)?.Source ?? button.ImageSource) ?? "(image)";
                    Touch(name, () => { if (button.IsEnabled) ((IButtonController)button).SendClicked(); }, Native(button), "button: " + OneLine(name));
                    return;
                case Image image:
                    var file = ImageName(image.Source);
                    if (file != null) Touch(file, GestureTap(image), Native(image), "image: " + file);
                    return;
                case Entry entry:
                    Input(entry, "entry", Quoted(entry.Placeholder) + (entry.IsPassword ? " (password)" : "") + ": " + (entry.IsPassword ? Stars(entry.Text) : OneLine(entry.Text)));
                    return;
                case Editor editor:
                    Input(editor, "editor", ": " + OneLine(editor.Text));
                    return;
                case SearchBar search:
                    Input(search, "search", Quoted(search.Placeholder) + ": " + OneLine(search.Text));
                    return;
                case DatePicker date:
                    Input(date, "date", ": " + date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    return;
                case TimePicker time:
                    Input(time, "time", ": " + time.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
                    return;
                case Picker picker:
                    // Not a numbered input (DESIGN.md numbers entries, editors, search bars, date and
                    // time pickers): its items are tapped, as in the list the phone shows for it.
                    Line("picker" + Quoted(picker.Title) + ": " + (picker.SelectedIndex >= 0 ? OneLine(picker.Items[picker.SelectedIndex]) : "")
                        + string.Concat(picker.Items.Select(item => " [" + OneLine(item) + "]")));
                    for (int i = 0; i < picker.Items.Count; i++)
                    {
                        int index = i;
                        Touch(picker.Items[i], () => picker.SelectedIndex = index, Native(picker));
                    }
                    return;
                case Switch toggle:
                    var caption = LabelBefore(toggle);
                    Touch(caption, () => toggle.IsToggled = !toggle.IsToggled, Native(toggle),
                        "switch: " + (caption == "" ? "" : OneLine(caption) + " ") + (toggle.IsToggled ? "on" : "off"));
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning) Line("spinner");
                    return;
                case WebView web:
                    Web(web);
                    return;
                case ListView list:
                    Rows(list);
                    return;
                case TableView table:
                    Table(table);
                    return;
            }
            foreach (var child in element.LogicalChildren.ToList()) Walk(child);
        }

        void Rows(ListView list)
        {
            if (list.Header is View header) Walk(header);
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            int k = 0;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    var head = group.HeaderContent == null ? "" : CellText(group.HeaderContent);
                    if (head != "") Line("group: " + head);
                    for (int i = 0; i < group.Count; i++) Row(list, () => group[i], ++k, g, i);
                }
            }
            else
            {
                for (int i = 0; i < items.Count; i++) Row(list, () => items[i], ++k, -1, i);
            }
            if (list.Footer is View footer) Walk(footer);
        }

        void Row(ListView list, Func<Cell> make, int k, int group, int index)
        {
            Cell cell;
            try { cell = make(); }
            catch (Exception e) { problems.Add(Message(e)); return; }
            var view = CellView(cell, list);
            if (cell is EntryCell) { InputCell(cell, view); return; }
            var text = CellText(cell);
            Touch(text, () =>
            {
                if (!cell.IsEnabled) return;
                if (view != null && view.HasOnClickListeners) view.PerformClick();
                else if (group >= 0) list.NotifyRowTapped(group, index, cell);
                else list.NotifyRowTapped(index, cell);
            }, () => view, "list row " + k + ": " + text);
            screen.Targets[screen.Targets.Count - 1].Scroll = dir => ScrollList(list, k - 1, dir);
            AccessorySwitch(text, view, cell as SwitchCell);
        }

        /// <summary>A swipe up on a row scrolls the list until that row is the top one (the native list
        /// reports it, as Android's does); a swipe down on the first row pulls the list to refresh, on
        /// another row scrolls it back to the top.</summary>
        static void ScrollList(ListView list, int row, string direction)
        {
            if (direction == "down" && row == 0)
            {
                if (list.IsPullToRefreshEnabled && !list.IsRefreshing) ((IListViewController)list).SendRefreshing();
                return;
            }
            var native = (Platform.GetRenderer(list) as ListViewRenderer)?.Control;
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            int total = list.IsGroupingEnabled ? Enumerable.Range(0, items.Count).Sum(g => items.GetGroup(g).Count) : items.Count;
            int first = direction == "up" ? row : direction == "down" ? 0 : -1;
            // The native list is told that every row from the swiped one to the end is visible.
            // For example, with 10 rows and a swipe up on list row 4, first is 3 and it reports 7
            // visible of 10. A phone reports only the rows that fit on its screen.
            if (native != null && first >= 0) native.RaiseScroll(first, total - first, total);
        }

        void Table(TableView table)
        {
            var model = ((ITableViewController)table).Model;
            int s = 0;
            foreach (var section in table.Root)
            {
                if (!string.IsNullOrEmpty(section.Title)) Line("section: " + section.Title);
                int r = 0;
                foreach (var cell in section)
                {
                    int sectionIndex = s, row = r++;
                    var view = CellView(cell, table);
                    if (cell is EntryCell) { InputCell(cell, view); continue; }
                    if (cell is ViewCell viewCell && viewCell.View != null && HasControls(viewCell.View)) { Walk(viewCell.View); continue; }
                    var text = CellText(cell);
                    Touch(text, () =>
                    {
                        if (!cell.IsEnabled) return;
                        if (view != null && view.HasOnClickListeners) view.PerformClick();
                        else model.RowSelected(sectionIndex, row);
                    }, () => view, "cell: " + text);
                    AccessorySwitch(text, view, cell as SwitchCell);
                }
                s++;
            }
        }

        /// <summary>A switch that a cell's renderer puts in its row, or a SwitchCell's own, prints after
        /// the row, as "switch: ROW on|off"; "tap ROW on|off" flips it.</summary>
        void AccessorySwitch(string text, AView view, SwitchCell cell)
        {
            if (cell != null)
            {
                var state = (OneLine(text) + (cell.On ? " on" : " off")).Trim();
                Touch(state, () => { if (cell.IsEnabled) cell.On = !cell.On; }, () => view, "switch: " + state);
                return;
            }
            if (!(view is AViewGroup group)) return;
            for (int i = 0; i < group.ChildCount; i++)
                if (group.GetChildAt(i) is global::Android.Widget.CompoundButton toggle)
                {
                    var state = OneLine(text) + (toggle.Checked ? " on" : " off");
                    Touch(state, () => { if (toggle.Enabled) toggle.PerformClick(); }, () => toggle, "switch: " + state);
                }
        }

        /// <summary>An EntryCell prints as a numbered entry.</summary>
        void InputCell(Cell cell, AView view)
        {
            var entry = (EntryCell)cell;
            bool password = entry is ExtendedEntryCell extended && extended.IsPassword;
            Input(entry, "entry", Quoted(string.IsNullOrEmpty(entry.Placeholder) ? entry.Label : entry.Placeholder) +
                (password ? " (password)" : "") + ": " + (password ? Stars(entry.Text) : OneLine(entry.Text)), () => view);
        }

        void Web(WebView web)
        {
            screen.WebViews.Add(web);
            var control = (Platform.GetRenderer(web) as WebViewRenderer)?.Control;
            var html = web.Source as HtmlWebViewSource;
            var url = control?.Url ?? (web.Source as UrlWebViewSource)?.Url;
            bool showsHtml = html != null && (url == null || url == (html.BaseUrl ?? "about:blank"));
            if (showsHtml) url = html.BaseUrl ?? "about:blank";
            Line("web: " + url);
            foreach (var line in showsHtml ? PageText(html.Html) : Fetch(url)) Line("  " + line);
        }

        List<string> Fetch(string url)
        {
            if (string.IsNullOrEmpty(url) || !(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return new List<string>();
            if (webText.TryGetValue(url, out var known)) return known;
            string body;
            try
            {
                var request = WebRequest.Create(url);
                // A page that has not answered within five seconds prints its error line in place
                // of its text, and that line stays cached until ForgetPages, whereas a phone's
                // WebView goes on loading.
                request.Timeout = 5000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) body = reader.ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream())) body = reader.ReadToEnd();
            }
            catch (Exception e) { body = "(page not loaded: " + e.Message + ")"; }
            return webText[url] = PageText(body);
        }

        /// <summary>The first 8 lines of a page's text: scripts, styles and tags out, whitespace collapsed.</summary>
        static List<string> PageText(string html)
        {
            html = html ?? "";
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>|<!--.*?-->", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(br|/?p|/?div|/?h[1-6]|/?li|/?tr|/?ul|/?ol|/?table|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
            return html.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0).Take(8).ToList();
        }

        // ------------------------------------------------------------ helpers

        /// <summary>Creates the renderer the app registered for the element (else the stock one for a
        /// WebView, Editor or ListView) the first time the element is shown.</summary>
        IVisualElementRenderer Renderer(VisualElement element)
        {
            var renderer = Platform.GetRenderer(element);
            if (renderer != null || tried.TryGetValue(element, out _)) return renderer;
            tried.Add(element, null);
            try
            {
                renderer = Platform.CreateRendererWithContext(element, Forms.Context);
                if (renderer == null)
                {
                    // Any other element with no renderer registered by the app keeps none, so
                    // Native gives null for it. Xamarin.Forms on Android gives every element a
                    // renderer.
                    renderer = element is WebView ? new WebViewRenderer(Forms.Context) : element is Editor ? new EditorRenderer(Forms.Context)
                        : element is ListView ? (IVisualElementRenderer)new ListViewRenderer(Forms.Context) : null;
                    if (renderer != null) { renderer.SetElement(element); Platform.SetRenderer(element, renderer); }
                }
            }
            catch (Exception e) { problems.Add(Message(e)); }
            return renderer;
        }

        /// <summary>The row view the cell's renderer makes (CellFactory.GetCell), made once per cell.</summary>
        AView CellView(Cell cell, View parent)
        {
            if (cellViews.TryGetValue(cell, out var view)) return view;
            try
            {
                var renderer = Renderer(parent);
                var group = (AViewGroup)(renderer as ListViewRenderer)?.Control ?? renderer?.View as AViewGroup;
                view = CellFactory.GetCell(cell, null, group, Forms.Context, parent);
            }
            catch (Exception e) { problems.Add(Message(e)); }
            cellViews.Add(cell, view);
            return view;
        }

        static Func<AView> Native(VisualElement element) => () => Platform.GetRenderer(element)?.View;

        /// <summary>A tap on a label or image reaches the tap gestures of it or of the nearest element
        /// above it that has one; null when none has.</summary>
        static Action GestureTap(View view)
        {
            for (Element e = view; e is View v; e = e.Parent)
            {
                var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps.Count > 0) return () => { foreach (var tap in taps) tap.SendTapped(v); };
            }
            return CoveringButton(view);
        }

        /// <summary>A button added after the view to the same layout and covering the view's centre
        /// lies on top of it, so the finger reaches that button; null when there is none.</summary>
        static Action CoveringButton(View view)
        {
            if (!(view.Parent is Layout<View> layout)) return null;
            var centre = view.Bounds.Center;
            var button = layout.Children.Skip(layout.Children.IndexOf(view) + 1).OfType<Button>().LastOrDefault(b => b.IsVisible && b.Bounds.Contains(centre));
            if (button == null) return null;
            return () => { if (button.IsEnabled) ((IButtonController)button).SendClicked(); };
        }

        /// <summary>A tap on a label that a button drawn over it covers (a later child of the same
        /// layout, over the label's centre) reaches that button; null when none does.</summary>
        static Action CoveringTap(View view)
        {
            if (!(view.Parent is Layout<View> layout)) return null;
            var centre = view.Bounds.Center;
            var button = layout.Children.Skip(layout.Children.IndexOf(view) + 1).OfType<Button>()
                .LastOrDefault(b => b.IsVisible && !b.InputTransparent && b.Bounds.Contains(centre));
            if (button == null) return null;
            return () => { if (button.IsEnabled) ((IButtonController)button).SendClicked(); };
        }

        static string CellText(Cell cell)
        {
            var parts = new List<string>();
            switch (cell)
            {
                case SwitchCell toggle:
                    parts.Add(toggle.Text);
                    break;
                case TextCell text:
                    parts.Add(text.Text);
                    parts.Add(text.Detail);
                    if (cell is ImageCell image && string.IsNullOrEmpty(text.Text) && string.IsNullOrEmpty(text.Detail)) parts.Add(ImageName(image.ImageSource));
                    break;
                case ViewCell view when view.View != null:
                    var shown = view.View.Descendants().Prepend(view.View).Where(Shown).ToList();
                    parts.AddRange(shown.OfType<Label>().Select(l => l.FormattedText != null ? l.FormattedText.ToString() : l.Text));
                    if (parts.All(string.IsNullOrEmpty)) parts.AddRange(shown.OfType<Button>().Select(b => b.Text));
                    if (parts.All(string.IsNullOrEmpty)) parts.AddRange(shown.OfType<Image>().Select(i => ImageName(i.Source)));
                    break;
            }
            return string.Join(" | ", parts.Where(p => !string.IsNullOrEmpty(p)).Select(OneLine));
        }

        static bool Shown(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement v && !v.IsVisible) return false;
                if (e is Cell) return true;
            }
            return true;
        }

        static bool HasControls(View view) =>
            view.Descendants().Prepend(view).Any(e => e is Button || e is InputView || e is Switch || e is DatePicker || e is TimePicker || e is Picker);

        static string LabelBefore(View view)
        {
            if (!(view.Parent is Element parent)) return "";
            var siblings = parent.LogicalChildren;
            var label = siblings.Take(siblings.IndexOf(view)).OfType<Label>().LastOrDefault(l => l.IsVisible);
            return label?.Text ?? "";
        }

        static string ToolName(ToolbarItem item) => !string.IsNullOrEmpty(item.Text) ? item.Text : ImageName(item.IconImageSource) ?? "";

        static string ImageName(ImageSource source) =>
            source is FileImageSource file ? file.File : source is UriImageSource uri ? uri.Uri?.ToString() : null;

        static string Quoted(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : " \"" + placeholder + "\"";
        static string Stars(string text) => new string('*', (text ?? "").Length);
        static string OneLine(string text) => Regex.Replace(text ?? "", @"\r\n|\r|\n", " ");

        internal static string Message(Exception e)
        {
            while ((e is System.Reflection.TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            return e.Message;
        }

        void Line(string text) => screen.Text.AppendLine(text.TrimEnd());

        /// <summary>A numbered input: "kind N" and the rest of its line.</summary>
        void Input(BindableObject input, string kind, string rest, Func<AView> view = null)
        {
            screen.Inputs.Add(input);
            var line = kind + " " + screen.Inputs.Count + rest;
            Touch(line, null, view ?? Native((VisualElement)input), line);
        }

        void Touch(string label, Action tap, Func<AView> view, string line = null)
        {
            if (line != null) Line(line);
            screen.Targets.Add(new Target { Label = label ?? "", Tap = tap, View = view });
        }
    }
}
