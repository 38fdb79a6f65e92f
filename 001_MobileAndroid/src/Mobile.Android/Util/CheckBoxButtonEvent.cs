using Android.Media;
using Mobile.BLL.Common;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL;


namespace Mobile.Android.CutomUI
{
    /// <summary>
    /// Event triggered when a check box button is checked or unchecked
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="isChecked"></param>
    public delegate void CheckBoxButtonEvent(CheckBoxButton sender, bool isChecked);
}
