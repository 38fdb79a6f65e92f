/*
 * Runs the eVisit request as five steps, one fragment each, sharing one container. Step buttons
 * call SetStepNumberChanged, which raises OnStepNumberChanged, whose handler calls ShowFragment.
 * Fragments report that they are done through SetFragmentComplete, which marks the step Complete
 * and moves on to the next one. _fragments, _status and STEP_TITLES share indexes (step number
 * minus one), and together with _currentStep they decide which steps can open and which buttons
 * are enabled. Back moves to the previous step, or from step one to the home button's action.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Mobile.Android.CutomUI;
using Mobile.Android.Manager;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    // Hosts the five eVisit request steps, adding each fragment the first time it is reached.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class EVisitActivity : BaseActivity, IFragmentFriendlyActivity
    {
        /// <summary>
        /// Indexed by step number minus one, matching _fragments and _status.
        /// </summary>
        private static readonly int[] STEP_TITLES = { Resource.String.evisit_step_patient, Resource.String.evisit_step_medical,
            Resource.String.evisit_step_pharmacy, Resource.String.evisit_step_payment, Resource.String.evisit_step_review };

        public Visit _visit;

        /// <summary>
        /// Created once in OnCreate; steps are hidden rather than removed, so a fragment and its
        /// views persist when the user moves to another step.
        /// </summary>
        private readonly EVisitBaseFragment[] _fragments = new EVisitBaseFragment[5];
        /// <summary>
        /// Per-step status, set to InProgress when a step is first shown and to Complete by
        /// SetFragmentComplete.
        /// </summary>
        private readonly EVisitStepStatus[] _status = new EVisitStepStatus[5];
        private StepButton[] _stepButtons;
        private EvisitHomeButtonUtil _homeButton;
        /// <summary>
        /// The current step, counted from 1; it is 0 before the first ShowFragment, which is why no
        /// fragment is hidden on that first call.
        /// </summary>
        private int _currentStep;

        public event StepChanged OnStepNumberChanged;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                _visit = JsonConvert.DeserializeObject<Visit>(Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_VISIT));

                SetContentView(Resource.Layout.activity_evisit);
                SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.evToolbar));

                _stepButtons = new[] { FindViewById<StepButton>(Resource.Id.evStep1), FindViewById<StepButton>(Resource.Id.evStep2),
                    FindViewById<StepButton>(Resource.Id.evStep3), FindViewById<StepButton>(Resource.Id.evStep4), FindViewById<StepButton>(Resource.Id.evStep5) };
                for (int i = 0; i < _stepButtons.Length; i++)
                {
                    // Copied into a local so each lambda captures its own step number instead of
                    // the shared loop variable.
                    int step = i + 1;
                    _stepButtons[i].Click += (sender, e) => SetStepNumberChanged(sender, new StepChangedEventArgs(step));
                }
                _homeButton = new EvisitHomeButtonUtil(this, FindViewById<Button>(Resource.Id.evHomeButton));

                _fragments[0] = new EVisitPatientFragment();
                _fragments[1] = new EVisitMedicalFragment();
                _fragments[2] = new EVisitPharmacyFragment();
                _fragments[3] = new EVisitPaymentFragment();
                _fragments[4] = new EVisitReviewFragment();

                // Subscribed before the first ShowFragment; button clicks reach ShowFragment only
                // through this handler.
                OnStepNumberChanged += (sender, args) => ShowFragment(args.StepNumber);
                ShowFragment((int)EVisitSteps.Patient);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load evisit page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        public void SetStepNumberChanged(object sender, StepChangedEventArgs args)
        {
            OnStepNumberChanged?.Invoke(sender, args);
        }

        public void ShowFragment(int fragmentNumber)
        {
            int index = fragmentNumber - 1;
            // Out-of-range numbers and the step already showing are ignored.
            if (index < 0 || index >= _fragments.Length || fragmentNumber == _currentStep)
            {
                return;
            }
            // A step not yet reached opens only once the one before it is complete.
            if (_status[index] == EVisitStepStatus.NotStarted && index > 0 && _status[index - 1] != EVisitStepStatus.Complete)
            {
                return;
            }

            // Hiding the old step and showing the new one in a single transaction leaves only the
            // new step visible.
            FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
            if (_currentStep > 0)
            {
                transaction.Hide(_fragments[_currentStep - 1]);
            }
            // Added is tracked on the fragment itself, so a step is added to the container only
            // once and afterwards just shown.
            var step = (IHierarchicalElement)_fragments[index];
            if (step.Added)
            {
                transaction.Show(_fragments[index]);
            }
            else
            {
                transaction.Add(Resource.Id.evFragmentContainer, _fragments[index]);
                step.Added = true;
            }
            transaction.Commit();
            // Runs the transaction immediately so the fragment's views exist before the title and
            // buttons update and before the caller continues.
            SupportFragmentManager.ExecutePendingTransactions();

            if (_status[index] == EVisitStepStatus.NotStarted)
            {
                _status[index] = EVisitStepStatus.InProgress;
            }
            _currentStep = fragmentNumber;
            SupportActionBar.Title = GetString(STEP_TITLES[index]);
            UpdateStepButtons();
        }

        public void SetFragmentComplete(EVisitBaseFragment fragment)
        {
            int index = Array.IndexOf(_fragments, fragment);
            if (index < 0)
            {
                return;
            }
            // The status is set before moving on so that the next step's gate sees this step as
            // Complete.
            _status[index] = EVisitStepStatus.Complete;
            if (index + 1 < _fragments.Length)
            {
                // ShowFragment takes a step number, so index + 2 is the next step; for example,
                // completing index 1 (medical) opens step 3 (pharmacy).
                ShowFragment(index + 2);
            }
            // Still needed when no next step is shown, as after the review step, so the buttons
            // reflect the new status.
            UpdateStepButtons();
        }

        private void UpdateStepButtons()
        {
            for (int i = 0; i < _stepButtons.Length; i++)
            {
                // A button is enabled once its step has been started, except for the step
                // currently showing; for example, with steps 1 to 3 started and step 2 showing,
                // buttons 1 and 3 are enabled.
                _stepButtons[i].Enabled = _status[i] != EVisitStepStatus.NotStarted && i + 1 != _currentStep;
            }
        }

        protected override void GoBackRequested()
        {
            if (_currentStep > 1)
            {
                // The previous step has already been started, so the gate in ShowFragment lets it
                // open.
                ShowFragment(_currentStep - 1);
            }
            else
            {
                _homeButton.PerformClick();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (_currentStep > 0)
            {
                // Forwarded only to the fragment of the step now showing; results that arrive
                // before any step is shown are not passed on.
                _fragments[_currentStep - 1].RequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }
    }
}
