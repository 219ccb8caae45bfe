// Stand-in, not the real thing: Android.Views (a view keeps its state, children and handlers; a
// click runs its handlers), with only the members the client calls.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum LayoutDirection { Ltr = 0, Rtl = 1, Inherit = 2, Locale = 3 }
    [Flags]
    public enum GravityFlags { NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1, Center = 17, Start = 8388611, End = 8388613 }
    [Flags]
    public enum SoftInput { AdjustUnspecified = 0, AdjustResize = 16, AdjustPan = 32 }

    public class View : Java.Lang.Object
    {
        public View(Context? context) => Context = context;
        public Context? Context { get; }
        public int Id { get; set; }
        public ViewStates Visibility { get; set; } = ViewStates.Visible;
        public virtual bool Enabled { get; set; } = true;
        public bool Focusable { get; set; } = true;
        public LayoutDirection LayoutDirection { get; set; } = LayoutDirection.Inherit;
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public ViewGroup? Parent { get; internal set; }
        public Color? BackgroundColor { get; private set; }
        public (int Left, int Top, int Right, int Bottom) Padding { get; private set; }
        public IOnApplyWindowInsetsListener? WindowInsetsListener { get; private set; }
        public event EventHandler? Click;
        public bool HasClickHandlers => Click is not null;
        public void SetPadding(int left, int top, int right, int bottom) => Padding = (left, top, right, bottom);
        public void SetBackgroundColor(Color color) => BackgroundColor = color;
        public void SetOnApplyWindowInsetsListener(IOnApplyWindowInsetsListener? listener) => WindowInsetsListener = listener;
        /// <summary>A touch: a disabled view ignores it; otherwise the view reacts and its handlers run.</summary>
        public virtual bool PerformClick()
        {
            // Android's performClick runs the click listener even on a disabled view, because
            // Android drops touches on a disabled view before this point. This stub instead
            // returns false and runs no handler when the view is disabled.
            if (!Enabled) return false;
            Click?.Invoke(this, EventArgs.Empty);
            return Click is not null;
        }

        public interface IOnApplyWindowInsetsListener
        {
            WindowInsets OnApplyWindowInsets(View? view, WindowInsets? insets);
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new();
        public ViewGroup(Context? context) : base(context) { }
        public int ChildCount => _children.Count;
        public IReadOnlyList<View> Children => _children;
        public View? GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;
        public virtual void AddView(View? child) => AddView(child, -1, null);
        public virtual void AddView(View? child, LayoutParams? parameters) => AddView(child, -1, parameters);
        public virtual void AddView(View? child, int index) => AddView(child, index, null);
        private void AddView(View? child, int index, LayoutParams? parameters)
        {
            ArgumentNullException.ThrowIfNull(child);
            if (child.Parent is not null) throw new InvalidOperationException("The specified child already has a parent.");
            if (parameters is not null) child.LayoutParameters = parameters;
            child.Parent = this;
            // An index past the end appends the child here, while Android throws
            // IndexOutOfBoundsException for it. A negative index appends in both.
            if (index < 0 || index > _children.Count) _children.Add(child); else _children.Insert(index, child);
        }
        public void RemoveView(View? child) { if (child is not null && _children.Remove(child)) child.Parent = null; }
        public void RemoveAllViews() { foreach (var child in _children) child.Parent = null; _children.Clear(); }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams(int width, int height) : LayoutParams(width, height)
        {
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public sealed class Window : Java.Lang.Object
    {
        public SoftInput SoftInputMode { get; private set; }
        /// <summary>The activity's content view, the root of what is on screen.</summary>
        public View? DecorView { get; internal set; }
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }

    public sealed class WindowInsets : Java.Lang.Object
    {
        /// <summary>
        /// Every type mask gives Insets.None here, whereas Android returns the insets the window
        /// actually has for those types.
        /// </summary>
        public Insets GetInsets(int typeMask) => Insets.None;
        public static class Type
        {
            public static int SystemBars() => 519;
            public static int DisplayCutout() => 128;
            public static int Ime() => 8;
        }
    }
}
