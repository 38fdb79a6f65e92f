/*
 * Wraps an Android text input view so it can show validation feedback in an optional error view
 * and a placeholder hint in an optional watermark view. Every constructor goes through Init, which
 * hides the error view, and the three-argument one then calls CreateWatermark, which needs the
 * input view already stored. Validation and password-strength results arrive as a
 * ValidationContainer, and the first message is turned into display text through
 * CodeMessageManager. Focus and text-change events on the input view keep the watermark's
 * visibility in step with whether the field has text.
 */
namespace Mobile.Android
{
    using global::Android.Graphics;
    using global::Android.Widget;
    using Mobile.Android.UIUtilities;
    using Mobile.Util.Common.Validation;

    public class TextViewUtil
    {
        #region Private members

        TextView _errorText;
        TextView _editText;
        TextView _watermarkText;

        #endregion

        #region Constructor

        public TextViewUtil(TextView editText)
        {
            Init(editText, null);
        }

        public TextViewUtil(TextView editText, TextView errorText)
        {
            Init(editText, errorText);
        }

        public TextViewUtil(TextView editText, TextView errorText, TextView watermark)
        {
            Init(editText, errorText);
            this.CreateWatermark(watermark);
        }

        private void Init(TextView editText, TextView errorText)
        {
            _editText = editText;
            _errorText = errorText;

            // The error view starts as Gone so it takes no layout space until a message is shown;
            // multi-line lets long messages wrap.
            if(_errorText != null)
            { 
            _errorText.Visibility = global::Android.Views.ViewStates.Gone;
            _errorText.SetSingleLine(false);
            }
        }

        #endregion

        /// <summary>
        /// Returns false only when an error view exists and the container has errors, so callers
        /// can treat true as "may proceed"; with no error view or no container it always returns
        /// true. Only the first error message is shown.
        /// </summary>
        public bool DisplayValidation(ValidationContainer vc)
        {
            if(_errorText != null && vc != null)
            {
                if (vc.HasErrors())
                {
                    var messages = vc.GetErrorMessages();

                    // When there are errors but no usable first message, the view is still made
                    // Visible with whatever text it already held.
                    if (messages.Count > 0 && messages[0] != null)
                    {
                        var manager = new CodeMessageManager();
                        _errorText.Text = manager.GetDisplayText(messages[0].Message, null);
                    }

                    _errorText.Visibility = global::Android.Views.ViewStates.Visible;

                    return false;
                }
                else
                {
                    _errorText.Text = string.Empty;
                    _errorText.Visibility = global::Android.Views.ViewStates.Gone;
                    return true;
                }
            }

            return true;
        }

        #region Functions

        /// <summary>
        /// Picks one severity in priority order (errors, then warnings, then info) and shows only
        /// the first message of that severity. The color signals the level: red, a custom RGB
        /// color, or blue.
        /// </summary>
        public void DisplayPasswordStrength(ValidationContainer vc)
        {
            if(_errorText != null && vc != null)
            { 
                var manager = new CodeMessageManager();

                if (vc.HasErrors())
                {
                    var message = vc.GetErrorMessages()[0];
                    _errorText.Text = manager.GetDisplayText(message.Message, null);

                    _errorText.Visibility = global::Android.Views.ViewStates.Visible;
                    _errorText.SetTextColor(Color.Red);
                }
                else if (vc.HasWarnings())
                {
                    var message = vc.GetWarningMessages()[0];
                    _errorText.Text = manager.GetDisplayText(message.Message, null);
                    _errorText.SetTextColor(Color.Rgb(135, 206, 250));
                    _errorText.Visibility = global::Android.Views.ViewStates.Visible;
                }
                else if (vc.HasInfo())
                {
                    var message = vc.GetInfoMessages()[0];
                    _errorText.Text = manager.GetDisplayText(message.Message, null);

                    _errorText.SetTextColor(Color.Blue);
                    _errorText.Visibility = global::Android.Views.ViewStates.Visible;
                }
                else
                {
                    _errorText.Text = string.Empty;
                    _errorText.Visibility = global::Android.Views.ViewStates.Gone;
                }
            }
        }

        #endregion

        #region WatermarkFeature

        /// <summary>
        /// Must run after Init has set _editText, because it subscribes to that view's events; the
        /// initial call syncs the watermark with any existing text.
        /// </summary>
        public void CreateWatermark(TextView textView)
        {
            _watermarkText = textView;

            _editText.FocusChange += OnEditTextFocusChanged;
            _editText.TextChanged += OnEditTextChanged;

            ShowWatermarkIfNoText();
        }

        private void OnEditTextChanged(object sender, global::Android.Text.TextChangedEventArgs e)
        {
            ShowWatermarkIfNoText();
        }

        private void OnEditTextFocusChanged(object sender, global::Android.Views.View.FocusChangeEventArgs e)
        {
            // On focus loss, whitespace-only text such as "  " still shows the watermark, while
            // ShowWatermarkIfNoText checks only Length and would hide it (Length 2).
            if (e.HasFocus)
            {
                ShowWatermarkIfNoText();
            }
            else if(string.IsNullOrWhiteSpace(_editText.Text))
            {
                _watermarkText.Visibility = global::Android.Views.ViewStates.Visible;
            }
        }

        private void ShowWatermarkIfNoText()
        {
            if(_watermarkText != null)
            { 
            // Invisible keeps the watermark's layout space, unlike the Gone used for the error
            // view.
            _watermarkText.Visibility = _editText.Text.Length < 1 ?
                global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Invisible;
            }
        }

        public void HideWatermark()
        {
            _watermarkText.Visibility = global::Android.Views.ViewStates.Invisible;
        }

        public void HideErrors()
        {
            _errorText.Text = string.Empty;
            _errorText.Visibility = global::Android.Views.ViewStates.Gone;
        }

        #endregion
    }
}
