/*
 * Hosts a participant-entry fragment for a visit that does not exist yet, and hands the captured
 * name and e-mail back to the caller as an activity result. OnCreate can rebuild an existing
 * participant from JSON and passes it to the fragment with no visit id and the last flag false. It
 * then subscribes to the fragment's capture event, and OnParticipantCaptured packs both values
 * into the result and closes.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Captures the family member to invite to a visit being requested; returns name and e-mail.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ParticipantDetailsActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                string participantJson = Intent.GetStringExtra(ApplicationSession.EXTRA_VISIT_PARTICIPANT);
                // An absent or empty extra leaves participant null, so the fragment starts with no
                // participant.
                VisitParticipant participant = string.IsNullOrEmpty(participantJson) ? null : JsonConvert.DeserializeObject<VisitParticipant>(participantJson);

                var fragment = new ParticipantDetailsFragment(null, participant, false);
                fragment.OnParticipantCaptured += OnParticipantCaptured;
                VisitReviewActivity.ShowSingleFragment(this, fragment, Resource.String.participant_details_title);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load participant details page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private void OnParticipantCaptured(object sender, ParticipantCapturedEventArgs args)
        {
            Intent data = new Intent();
            data.PutExtra(ApplicationSession.EXTRA_VISIT_INVITED_PARTICIPANT_NAME, args.ParticipantName);
            data.PutExtra(ApplicationSession.EXTRA_VISIT_INVITED_PARTICIPANT_EMAIL, args.ParticipantEmail);
            // The result has to be set before Finish; a result set after Finish would not reach
            // the caller.
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
