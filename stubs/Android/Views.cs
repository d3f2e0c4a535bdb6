// Stand-in for Mono.Android's Android.Views and Android.Widget: views inflated from the app's layout XML,
// with the ids of its Resource.designer.cs, clicks and item clicks.
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum WindowFeatures { NoTitle = 1, IndeterminateProgress = 5 }
    [Flags] public enum WindowManagerFlags { LayoutInScreen = 256, Fullscreen = 1024 }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public ViewStates Visibility { get; set; }
        public bool Selected { get; set; }
        public event EventHandler Click;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public T FindViewById<T>(int id) where T : View => (T)Find(id);
        internal virtual View Find(int id) => Id == id ? this : null;
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => children[index];
        public void AddView(View child) => children.Add(child);
        internal override View Find(int id) => base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; internal set; }
        /// <summary>
        /// Features, flags and background are dropped; RequestFeature reports success even after
        /// content is set, where Android throws.
        /// </summary>
        public bool RequestFeature(WindowFeatures featureId) => true;
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { }
        public void SetBackgroundDrawable(Drawable drawable) { }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        /// <summary>Builds the views of Resources/layout/name.xml (the layout's name in lower case, as aapt wants it).</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Create(Device.ReadXml("Resources/layout/" + Device.ResourceName("Layout", resource).ToLowerInvariant() + ".xml").Root);
            if (root != null && attachToRoot) root.AddView(view);
            // Android returns root here when root is given and attachToRoot is true; this stub
            // returns the inflated view.
            return view;
        }

        View Create(XElement element)
        {
            // A tag naming no class in this assembly becomes a plain ViewGroup or View, where
            // Android fails with an InflateException.
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == element.Name.LocalName && typeof(View).IsAssignableFrom(t))
                ?? (element.HasElements ? typeof(ViewGroup) : typeof(View));
            var view = (View)Activator.CreateInstance(type, context);
            // Only id, text and visibility are read; all other attributes are ignored.
            var id = (string)element.Attribute(android + "id");
            if (id != null) view.Id = Device.ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            if (view is TextView text) text.Text = context.Resources.Resolve((string)element.Attribute(android + "text")) ?? "";
            view.Visibility = (string)element.Attribute(android + "visibility") switch
            {
                "gone" => ViewStates.Gone,
                "invisible" => ViewStates.Invisible,
                _ => ViewStates.Visible,
            };
            foreach (var child in element.Elements()) ((ViewGroup)view).AddView(Create(child));
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; } = "";
    }

    public class Button : TextView { public Button(Context context) : base(context) { } }
    public class EditText : TextView { public EditText(Context context) : base(context) { } }
    public class LinearLayout : ViewGroup { public LinearLayout(Context context) : base(context) { } }
    public class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }

    public interface IListAdapter
    {
        int Count { get; }
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;

        public bool PerformItemClick(View view, int position, long id)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            return ItemClick != null;
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context) { }
        public IListAdapter Adapter { get; set; }
    }

    /// <summary>Each item is shown in the text view of the given layout (its root, or the view of textViewResourceId).</summary>
    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
    {
        readonly Context context;
        readonly int resource, textViewResourceId;
        readonly List<T> items;

        public ArrayAdapter(Context context, int resource) : this(context, resource, 0, new T[0]) { }

        public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects)
        {
            this.context = context;
            this.resource = resource;
            this.textViewResourceId = textViewResourceId;
            items = new List<T>(objects);
        }

        public int Count => items.Count;
        public void Add(T item) => items.Add(item);

        public View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
            var text = textViewResourceId == 0 ? (TextView)view : view.FindViewById<TextView>(textViewResourceId);
            text.Text = items[position]?.ToString();
            return view;
        }
    }
}
