/*
 * Adds error text, an optional watermark and an optional button overlay to an Android Spinner.
 * With a button overlay, the spinner is shrunk to zero size, clicks on the button open the
 * spinner, and each selection copies the selected item's text onto the button. DisplayValidation
 * shows the first error message, resolved through CodeMessageManager, and returns false on error
 * and true otherwise.
 */
using System;
using Android.Widget;
using Mobile.Util.Common.Logging;

namespace Mobile.Android.UIUtilities
{
    public class SpinnerUtil
    {
        readonly TextView _errorText;
        Spinner _spinner;
        Button _button;
        TextView _watermarkText;

        public SpinnerUtil(Spinner spinner, TextView errorText)
        {
            _spinner = spinner;
            _errorText = errorText;

            // The error text starts hidden until DisplayValidation finds an error.
            _errorText.Visibility = global::Android.Views.ViewStates.Gone;
        }

        public SpinnerUtil(Spinner spinner, TextView errorText, TextView watermark)
        {
            _spinner = spinner;
            _errorText = errorText;

            _errorText.Visibility = global::Android.Views.ViewStates.Gone;

            _watermarkText = watermark;

            // Removing the handler before adding it stops this constructor and SetButtonOverlay
            // from subscribing it twice. The two-argument constructor subscribes nothing.
            _spinner.ItemSelected -= OnItemSelected;
            _spinner.ItemSelected += OnItemSelected;
        }

        public void SetButtonOverlay(Button button)
        {
            // Zero width and height hide the spinner's own view, leaving the button as its visible
            // face.
            _spinner.LayoutParameters.Width = 0;
            _spinner.LayoutParameters.Height = 0;

            _button = button;
            _button.Click -= OnButtonClick;
            _button.Click += OnButtonClick;

            _spinner.ItemSelected -= OnItemSelected;
            _spinner.ItemSelected += OnItemSelected;
        }

        private void OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if(_button != null)
            {
                // The selected item's ToString becomes the button label.
                _button.Text = _spinner.SelectedItem.ToString();
            }

            ShowWatermarkIfNoSelection();
        }

        private void OnButtonClick(object sender, EventArgs e)
        {
            _spinner.PerformClick();
        }

        /// <summary>
        /// Returns true, changing nothing, when the error view or the container is null. When there
        /// are errors it returns false, even if the first message is null and no text is shown.
        /// </summary>
        public bool DisplayValidation(Mobile.Util.Common.Validation.ValidationContainer vc)
        {
            if (_errorText != null && vc != null)
            {
                if (vc.HasErrors())
                {
                    var codeMessageManger = new CodeMessageManager();

                    var messages = vc.GetErrorMessages();
                    if (messages.Count > 0 && messages[0] != null)
                    {
                        _errorText.Text = codeMessageManger.GetDisplayText(messages[0].Message);
                        _errorText.Visibility = global::Android.Views.ViewStates.Visible;
                    }

                    return false;
                }
                else
                {
                    _errorText.Text = "";
                    _errorText.Visibility = global::Android.Views.ViewStates.Gone;
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// A null or blank code counts as valid and leaves any error already shown in place.
        /// Otherwise the code is resolved and shown, and the method returns false.
        /// </summary>
        public bool DisplayValidation(string code)
        {
            if (_errorText != null && !string.IsNullOrWhiteSpace(code))
            {
                var codeMessageManger = new CodeMessageManager();
                _errorText.Text = codeMessageManger.GetDisplayText(code);
                _errorText.Visibility = global::Android.Views.ViewStates.Visible;
                return false;
            }

            return true;
        }

        private void ShowWatermarkIfNoSelection()
        {
            if (_watermarkText != null)
            {
                // Position 0 counts as no selection, as does -1, so the watermark stays visible
                // while the first item is selected.
                _watermarkText.Visibility = _spinner.SelectedItemPosition > 0 ? global::Android.Views.ViewStates.Invisible : global::Android.Views.ViewStates.Visible;
            }
        }
    }
}
