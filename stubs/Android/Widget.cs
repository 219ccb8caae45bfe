// Stand-in, not the real thing: Android.Widget (text, buttons, fields, lists, check boxes,
// images, layouts, toasts), with only the members the client calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ToastLength { Short = 0, Long = 1 }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context? context) : base(context) { }
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public GravityFlags Gravity { get; private set; }
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) => Weight = weight;
            public float Weight { get; set; }
        }
    }

    public class FrameLayout(Context? context) : ViewGroup(context) { }

    public class ScrollView(Context? context) : FrameLayout(context)
    {
        public bool FillViewport { get; set; }
    }

    public class TextView : View
    {
        private string _text = "";
        public TextView(Context? context) : base(context) { }
        /// <summary>Setting the text tells the text watchers, as Android does for every change.</summary>
        public virtual string? Text
        {
            get => _text;
            set
            {
                var next = value ?? "";
                // Setting the same text again raises no TextChanged here, while Android's setText
                // notifies its text watchers even when the text is unchanged.
                if (next == _text) return;
                var before = _text;
                _text = next;
                TextChanged?.Invoke(this, new TextChangedEventArgs(next, 0, before.Length, next.Length));
            }
        }
        public string? Hint { get; set; }
        public float TextSize { get; set; } = 14;
        public GravityFlags Gravity { get; set; }
        public InputTypes InputType { get; set; }
        public Color TextColor { get; private set; } = Color.Black;
        public Typeface? Typeface { get; private set; }
        public TypefaceStyle TypefaceStyle { get; private set; }
        public bool SingleLine { get; private set; }
        public bool AllCaps { get; private set; } = false;
        public IKeyListener? KeyListener { get; private set; }
        public event EventHandler<TextChangedEventArgs>? TextChanged;
        public void SetTextColor(Color color) => TextColor = color;
        /// <summary>
        /// The hint colour is dropped in this stub, while Android keeps it and draws the hint in
        /// it.
        /// </summary>
        public void SetHintTextColor(Color color) { }
        public void SetTypeface(Typeface? typeface, TypefaceStyle style) { Typeface = typeface; TypefaceStyle = style; }
        public void SetSingleLine(bool singleLine) => SingleLine = singleLine;
        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;
        public void SetKeyListener(IKeyListener? listener) => KeyListener = listener;
        /// <summary>True for a field the user can type into: an EditText with a key listener.</summary>
        public virtual bool IsEditable => false;
    }

    public class Button(Context? context) : TextView(context) { }

    public class EditText : TextView
    {
        private bool _keyListenerRemoved;
        public EditText(Context? context) : base(context) { }
        public new void SetKeyListener(IKeyListener? listener) { base.SetKeyListener(listener); _keyListenerRemoved = listener is null; }
        public override bool IsEditable => Enabled && !_keyListenerRemoved && Focusable;
    }

    public class CompoundButton : Button
    {
        private bool _checked;
        public CompoundButton(Context? context) : base(context) { }
        public bool Checked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public event EventHandler<CheckedChangeEventArgs>? CheckedChange;
        /// <summary>A touch toggles the box, then the click handlers run.</summary>
        public override bool PerformClick()
        {
            if (!Enabled) return false;
            Checked = !Checked;
            base.PerformClick();
            // This returns true even when no click handler ran. Android's CompoundButton returns
            // what View.performClick reported, which is false when no listener ran.
            return true;
        }

        public sealed class CheckedChangeEventArgs(bool isChecked) : EventArgs
        {
            public bool IsChecked { get; } = isChecked;
        }
    }

    public class CheckBox(Context? context) : CompoundButton(context) { }
    public class Switch(Context? context) : CompoundButton(context) { }

    public class ImageView(Context? context) : View(context)
    {
        public Bitmap? Bitmap { get; private set; }
        public bool AdjustViewBounds { get; private set; }
        public void SetImageBitmap(Bitmap? bitmap) => Bitmap = bitmap;
        public void SetAdjustViewBounds(bool adjustViewBounds) => AdjustViewBounds = adjustViewBounds;
    }

    public interface ISpinnerAdapter
    {
        int Count { get; }
        Java.Lang.Object? GetItem(int position);
    }

    public class ArrayAdapter<T> : Java.Lang.Object, ISpinnerAdapter
    {
        private readonly List<T> _items;
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) => _items = objects.ToList();
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) => _items = objects.ToList();
        public int Count => _items.Count;
        /// <summary>
        /// An out-of-range position gives null here, while Android's ArrayAdapter throws
        /// IndexOutOfBoundsException.
        /// </summary>
        public Java.Lang.Object? GetItem(int position) => position >= 0 && position < _items.Count ? (Java.Lang.Object)(_items[position]?.ToString() ?? "") : null;
        public T this[int position] => _items[position];
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context? context) : base(context) { }
        public sealed class ItemSelectedEventArgs(int position) : EventArgs
        {
            public int Position { get; } = position;
        }
    }

    /// <summary>A drop-down list: it selects its first item once it has items, as Android does.</summary>
    public class Spinner : AdapterView
    {
        private ISpinnerAdapter? _adapter;
        private int _position = -1;
        public Spinner(Context? context) : base(context) { }
        public ISpinnerAdapter? Adapter
        {
            get => _adapter;
            // Selecting the first item of a new adapter raises no ItemSelected here, whereas
            // Android reports that initial selection to its listener after layout.
            set { _adapter = value; _position = value is { Count: > 0 } ? 0 : -1; }
        }
        public int SelectedItemPosition => _position;
        public Java.Lang.Object? SelectedItem => _adapter?.GetItem(_position);
        public IEnumerable<string> Items => Enumerable.Range(0, _adapter?.Count ?? 0).Select(index => _adapter!.GetItem(index)?.ToString() ?? "");
        public event EventHandler<ItemSelectedEventArgs>? ItemSelected;
        public void SetSelection(int position)
        {
            if (_adapter is null || position < 0 || position >= _adapter.Count || position == _position) return;
            _position = position;
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
        }
    }

    public sealed class Toast : Java.Lang.Object
    {
        private readonly string _text;
        private Toast(string text) => _text = text;
        public static Toast MakeText(Context? context, string? text, ToastLength duration) => new(text ?? "");
        public void Show() => StandIn.Device.Toasts.Add(_text);
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, ClassDatetime = 4,
        NumberFlagSigned = 4096, NumberFlagDecimal = 8192, TextFlagMultiLine = 131072,
        TextVariationPassword = 128, DatetimeVariationDate = 16,
        TextFlagCapWords = 8192, TextVariationEmailAddress = 32,
    }

    public interface IKeyListener { }

    public sealed class TextChangedEventArgs(string text, int start, int before, int after) : EventArgs
    {
        public IEnumerable<char>? Text { get; } = text;
        public int Start { get; } = start;
        public int BeforeCount { get; } = before;
        public int AfterCount { get; } = after;
    }
}
