// Stand-in, not the real thing: Android.App (Activity and its lifecycle, dialogs), with only the
// members the client calls. The Perform*/Dispatch* members are the system's side: the host calls
// them to deliver the lifecycle as Android would.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Context
    {
        public Window? Window { get; } = new();
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed { get; private set; }
        public bool IsResumed { get; private set; }

        protected virtual void OnCreate(OS.Bundle? savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
        public virtual void OnBackPressed() => Finish();

        public void SetContentView(View? view) => Window!.DecorView = view;
        /// <summary>
        /// This stub only sets the flag; Android also goes on to pause and destroy the activity.
        /// </summary>
        public void Finish() => IsFinishing = true;
        /// <summary>Runs the activity's lifecycle again from the start, as after a configuration change.</summary>
        public void Recreate()
        {
            // This stub runs the same object again with a null bundle and clears every open
            // dialog. Android instead builds a new activity instance and gives it the saved state.
            if (IsResumed) PerformPause();
            PerformDestroy();
            IsDestroyed = false;
            StandIn.Device.Dialogs.Clear();
            PerformCreate(null);
            PerformResume();
        }
        /// <summary>
        /// This stub only records the intent and request code and starts nothing. No result comes
        /// back unless the host calls DispatchActivityResult.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => StandIn.Device.StartedActivities.Add((intent, requestCode));
        public ISharedPreferences? GetPreferences(FileCreationMode mode) => GetSharedPreferences(GetType().Name, mode);
        public void RunOnUiThread(Action action)
        {
            if (OS.Looper.MainLooper!.IsCurrent) action();
            else new OS.Handler(OS.Looper.MainLooper).Post(action);
        }

        // The system's side.
        public void PerformCreate(OS.Bundle? savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformResume() { IsResumed = true; OnResume(); }
        public void PerformPause() { IsResumed = false; OnPause(); }
        public void PerformDestroy() { OnDestroy(); IsDestroyed = true; }
        public void DispatchActivityResult(int requestCode, Result resultCode, Intent? data) => OnActivityResult(requestCode, resultCode, data);
    }

    public class Dialog : Java.Lang.Object
    {
        public string? Title { get; protected set; }
        public string? Message { get; protected set; }
        public View? ContentView { get; protected set; }
        /// <summary>The buttons in Android's order: negative, neutral, positive.</summary>
        public List<(string Text, Action Click)> Buttons { get; } = new();
        public bool IsShowing => StandIn.Device.Dialogs.Contains(this);
        public void Show() { if (!IsShowing) StandIn.Device.Dialogs.Add(this); }
        public void Dismiss() => StandIn.Device.Dialogs.Remove(this);
        /// <summary>Back on a dialog dismisses it.</summary>
        public void Cancel() => Dismiss();
    }

    public class AlertDialog : Dialog
    {
        public sealed class Builder(Context context) : Java.Lang.Object
        {
            private string? _title, _message;
            private View? _view;
            private (string, EventHandler<DialogClickEventArgs>)? _positive, _negative, _neutral;
            public Builder SetTitle(string? title) { _title = title; return this; }
            public Builder SetMessage(string? message) { _message = message; return this; }
            public Builder SetView(View? view) { _view = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _positive = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _negative = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { _neutral = (text, handler); return this; }
            public AlertDialog Create()
            {
                var dialog = new AlertDialog { Title = _title, Message = _message, ContentView = _view };
                // -2 negative, -3 neutral, -1 positive, as DialogInterface numbers them.
                foreach (var (button, which) in new[] { (_negative, -2), (_neutral, -3), (_positive, -1) })
                    if (button is var (text, handler))
                        dialog.Buttons.Add((text, () => { dialog.Dismiss(); handler(dialog, new DialogClickEventArgs(which)); }));
                return dialog;
            }
            public AlertDialog Show() { var dialog = Create(); dialog.Show(); return dialog; }
        }
    }

    /// <summary>The date picker: its view is a text field holding the picked date (yyyy-MM-dd).</summary>
    public class DatePickerDialog : AlertDialog
    {
        public sealed class DateSetEventArgs(DateTime date) : EventArgs
        {
            public DateTime Date { get; } = date;
            public int Year => Date.Year;
            public int MonthOfYear => Date.Month - 1;
            public int DayOfMonth => Date.Day;
        }

        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs>? callBack, int year, int monthOfYear, int dayOfMonth)
        {
            // The view here is a text field, not Android's calendar; the month arrives zero-based
            // as in Android and is shifted by one for DateTime.
            var picker = new EditText(context) { Text = new DateTime(year, monthOfYear + 1, dayOfMonth).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
            ContentView = picker;
            Buttons.Add(("Cancel", Dismiss));
            Buttons.Add(("OK", () =>
            {
                Dismiss();
                // On OK, text that does not parse as a date closes the dialog without calling
                // back. Android's picker cannot hand back an invalid date.
                if (DateTime.TryParse(picker.Text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                    callBack?.Invoke(this, new DateSetEventArgs(date.Date));
            }));
        }
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleSpinnerDropDownItem = 17367049;
            public const int SimpleSpinnerItem = 17367048;
        }
    }
}
