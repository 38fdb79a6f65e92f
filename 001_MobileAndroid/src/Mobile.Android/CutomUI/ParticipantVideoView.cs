/*
 * Extends BaseVideoView with three overlay views supplied from outside: a status icon, a name
 * label and a network error label. The overlays stay null until ConfigureOverlays runs. Every
 * override null-checks them, so calls made before then leave the overlays untouched. The overrides
 * of the base hooks show, hide, fill or resize the overlays. A self view never shows the status
 * icon or the network error label.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using DORVINIX.Mobile.Core;
using Mobile.Util.Common.Localization;

namespace Mobile.Android.CutomUI
{
	public class ParticipantVideoView : BaseVideoView
	{
		private ImageView _imgStatus;
		private TextView _labelName;
		private TextView _networkError;

		//Used to decide whether we show
		//per participant network errors
		private bool _selfView;

		public ParticipantVideoView (Context context) : base (context)
		{

		}

		public ParticipantVideoView (Context context, IAttributeSet attrs) : base(context, attrs)
		{

		}

		public ParticipantVideoView (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{

		}

		private void Initialize ()
		{
			UpdateAudioVideoStatus();
		}

		/// <summary>
		/// Stores the overlays and the self-view flag before calling Initialize, so the
		/// UpdateAudioVideoStatus call it makes already sees them.
		/// </summary>
		public void ConfigureOverlays (ImageView imgStatus, TextView name, TextView networkError, bool selfView)
		{
			_imgStatus = imgStatus;
			_labelName = name;
			_networkError = networkError;
			_selfView = selfView;

			Initialize();
		}

		public override void SetVisibility (bool visible)
		{
			// Gone rather than Invisible, so hidden views also give up their layout space; the
			// network error label is left as it is.
			var visibility = visible ? ViewStates.Visible : ViewStates.Gone;

			Visibility = visibility;

			if (_imgStatus != null)
				_imgStatus.Visibility = visibility;
			if (_labelName != null)
				_labelName.Visibility = visibility;
		}

		protected override void HideStatusImage()
		{
			base.HideStatusImage();

			if (_imgStatus != null)
			{
				_imgStatus.Visibility = ViewStates.Gone; //It can't hurt to take it OUT of view
			}
		}

		protected override void ShowStatusImage(ParticipantStatus status)
		{
			if (_imgStatus != null)
			{
					// A self view always hides its own status icon, whatever the status.
					if (_selfView)
					{
						_imgStatus.Visibility = ViewStates.Gone;
					}
					else
					{
						//Show status when video is disabled, hide when only audio disabled
						_imgStatus.Visibility = _videoStatusLabelHidden ? ViewStates.Gone : ViewStates.Visible;

						// Unlisted statuses fall to default and keep whatever background the icon
						// already had; Waiting reuses the video-enabled icon.
						switch (status)
						{
							case ParticipantStatus.Invited:
								_imgStatus.SetBackgroundResource(Resource.Drawable.icon_status_invited);
								break;

							case ParticipantStatus.Paused:
								_imgStatus.SetBackgroundResource(Resource.Drawable.icon_status_paused);
								break;

							case ParticipantStatus.CovidQuiz:
								_imgStatus.SetBackgroundResource(Resource.Drawable.icon_status_covid_quiz);
								break;

							case ParticipantStatus.Waiting:
								_imgStatus.SetBackgroundResource(Resource.Drawable.icon_status_video_enabled);
								break;

							default:
								break;
						}
					}
			}
		}

		protected override void SetName (string name)
		{
			if (_labelName == null) return;

			_labelName.Text = name;
			// Forces the label visible even if SetVisibility(false) hid it earlier.
			_labelName.Visibility = ViewStates.Visible;
		}

		public override void SetNetworkStatus(VideoNetworkErrorType type)
		{
			// Stored before the early return, so the base class keeps the latest status even for a
			// self view or before ConfigureOverlays.
			_videoNetworkErrorStatus = type;

			if (_networkError == null || _selfView) return;

			// Any other value leaves the label as it was.
			switch (type)
			{
				case VideoNetworkErrorType.Good:
					_networkError.Visibility = ViewStates.Gone;
					break;

				case VideoNetworkErrorType.Warning:
					_networkError.Visibility = ViewStates.Visible;
					_networkError.Text = Localize.ExamRoomMediaIssueQualityWarning.t(Context);
					_networkError.SetBackgroundResource(Resource.Color.media_issue_yellow);
					break;

				case VideoNetworkErrorType.Error:
					_networkError.Visibility = ViewStates.Visible;
					_networkError.Text = Localize.ExamRoomMediaIssueVideoDisabled.t(Context);
					_networkError.SetBackgroundResource(Resource.Color.media_issue_red);
					break;
			}
		}

		public override void UpdateViewSize(int width, int height)
		{
			if (_labelName != null)
			{
				var layoutParams = _labelName.LayoutParameters;
				// 2 dp is converted to pixels and truncated to int. At density 2.0 that is 4 px,
				// so a width of 300 gives a 296 px label. The network error label below skips this
				// resize for a self view.
				layoutParams.Width = width - (int)(TypedValue.ApplyDimension(ComplexUnitType.Dip, 2, Context.Resources.DisplayMetrics));
				_labelName.LayoutParameters = layoutParams;
			}

			if (_networkError != null && !_selfView)
			{
				var layoutParams = _networkError.LayoutParameters;
				layoutParams.Width = width - (int)(TypedValue.ApplyDimension(ComplexUnitType.Dip, 2, Context.Resources.DisplayMetrics));
				_networkError.LayoutParameters = layoutParams;
			}
		}
	}
}
