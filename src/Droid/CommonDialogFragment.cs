/*
 * Shows a dialog with a title and one of three bodies, chosen in this order: message text, a
 * single-choice list of Items, or a caller-supplied Layout. Callers set the public properties
 * before showing it. OnCreateDialog turns the window into an untitled, fullscreen, transparent
 * one, and OnCreateView inflates the content and wires the buttons. Every way of closing goes
 * through DialogClose, which dismisses the dialog and raises OnDialogClosed. Handlers of that
 * event read DialogResult, SelectedIndex and SelectedItem.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace ES4HV.Droid
{
    public class CommonDialogFragment : DialogFragment
    {
        /// <summary>
        /// When true, the apply button is hidden and a tap on a list item closes the dialog at
        /// once.
        /// </summary>
        public bool HideApplyButton;

        public string Title { get; set; }
        public string Message { get; set; }
        public string[] Items { get; set; }
        public LinearLayout Layout { get; set; }
        public string ButtonLabel { get; set; }

        /// <summary>
        /// True after apply and false after close. It stays null when the dialog closes through a
        /// list tap or a configuration change.
        /// </summary>
        public bool? DialogResult;

        TextView _textTitle;
        FrameLayout _layoutBody;
        TextView _textMessage;
        ListView _listViewItems;

        Button _applyButton;
        Button _closeButton;

        public String SelectedItem;
        /// <summary>
        /// -1 means no list item has been tapped.
        /// </summary>
        public int SelectedIndex = -1;

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialog = base.OnCreateDialog(savedInstanceState);

            //// Setup your dialog (remove default title etc.)
            dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            dialog.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            dialog.SetContentView(Resource.Layout.CommonDialog);
            // Hide the dialogs window background
            var background = new ColorDrawable(Android.Graphics.Color.Transparent);
            dialog.Window.SetBackgroundDrawable(background);

            // Keeps this fragment instance across activity recreation, so the properties set by
            // the caller are not lost.
            RetainInstance = true;

            return dialog;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.CommonDialog, container, false);

            _textTitle = view.FindViewById<TextView>(Resource.Id.textViewTitle);
            _textTitle.Text = Title;

            // A non-empty Message wins over Items, and Items wins over Layout, so only one body is
            // filled.
            if (!string.IsNullOrEmpty(Message))
            {
                _textMessage = view.FindViewById<TextView>(Resource.Id.textViewBody);
                _textMessage.Text = Message;
            }
            else if (Items != null)
            {
                _listViewItems = view.FindViewById<ListView>(Resource.Id.listViewItems);
                _listViewItems.Adapter = new ArrayAdapter<string>(view.Context, Resource.Layout.SimpleListItemSingleChoice, Resource.Id.textItem, Items);
                _listViewItems.ItemClick += (s, e) =>
                                                {
                                                    e.View.Selected = true;
                                                    SelectedIndex = e.Position;
                                                    // Indexes the same array that backs the adapter, so
                                                    // the position maps directly to the tapped string.
                                                    SelectedItem = Items[SelectedIndex];

                                                    if (HideApplyButton)
                                                        DialogClose();
                                                };
            }
            else if (Layout != null && savedInstanceState == null)
            {
                _layoutBody = view.FindViewById<FrameLayout>(Resource.Id.frameLayoutBody);
                _layoutBody.AddView(Layout);
            }

            _applyButton = view.FindViewById<Button>(Resource.Id.buttonApply);
            _applyButton.Click += (sender, e) =>
                                      {
                                          DialogResult = true;
                                          DialogClose();
                                      };

            if (!string.IsNullOrEmpty(ButtonLabel))
                _applyButton.Text = ButtonLabel;
            if (HideApplyButton)
                _applyButton.Visibility = ViewStates.Gone;

            _closeButton = view.FindViewById<Button>(Resource.Id.buttonClose);
            _closeButton.Click += (sender, e) =>
                                      {
                                          DialogResult = false;
                                          DialogClose();
                                      };

            return view;
        }

        /// <summary>
        /// Starts with an empty handler, so DialogClose can raise it without a null check.
        /// </summary>
        public event EventHandler<EventArgs> OnDialogClosed = (sender, e) => { };

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // A rotation or other configuration change closes the dialog instead of laying it out
            // again.
            DialogClose();
        }

        /// <summary>
        /// Closes the dialog, whichever way it is closed
        /// </summary>
        void DialogClose()
        {
            Dismiss();
            OnDialogClosed(this, new EventArgs());
        }

    }
}
