/*
 * Shows the signed-in patient's visits in a pull-to-refresh list grouped into current, scheduled
 * and past sections, and routes taps on them to confirm, cancel, reschedule, survey, participant,
 * waiting-room, exam-room or discharge flows. OnCreate only wires views, and OnResume triggers
 * GetVisits, which fetches from the service, stores the result in _patientVisits and calls
 * LoadVisits to rebuild the adapter. Every adapter event handler finds its visit in that shared
 * list by id, so events only resolve against the most recent successful fetch. Flows that change a
 * visit on the server end by calling GetVisits again so the list reflects the new state.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.Adapters.AdapterObjects;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common;
using Mobile.Util.Common.Logging;
using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Mobile.BLL.Common.GoogleCloud;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Localization;
using DORVINIX.Mobile.Core;

namespace Mobile.Android
{
	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]
	public class VisitsActivity : BaseActivity
	{
		/// <summary>
		/// Stays null until the first successful GetVisits, and OnResume uses that null to decide
		/// whether a fetch is still needed.
		/// </summary>
		List<PatientVisit> _patientVisits;
		SwipeRefreshLayout _swipeRefreshLayout;
		TextView _noVisits;
		RecyclerView _visitList;
		VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem> _visitListAdapter;
		Button _btnMessageCenter;
		TextView _tvDorvoraHealthServices;
		/// <summary>
		/// Set by OnInactiveVisitSelected when a discharged visit asks for a survey, which makes
		/// every later OnResume refetch the list; no shown code sets it back to false.
		/// </summary>
		private bool _promptedForVisitSurvey;

		/// <summary>
		/// Any exception while inflating or wiring views is logged and sends the user to the error
		/// page instead of leaving a half-built screen.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
				SetContentView(Resource.Layout.visits);

				var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
				SetSupportActionBar(toolbar);
				SupportActionBar.SetDisplayShowHomeEnabled(true);
				SupportActionBar.SetDisplayHomeAsUpEnabled(true);
				SupportActionBar.SetTitle(Resource.String.TitleVisits);

				_swipeRefreshLayout = FindViewById<SwipeRefreshLayout>(Resource.Id.refresher);
				_swipeRefreshLayout.SetColorSchemeResources(Resource.Color.primaryMain);
				// A pull gesture goes through the same GetVisits path as OnResume, which also
				// stops the spinner when it finishes.
				_swipeRefreshLayout.Refresh += (sender, e) =>
				{
					RefreshVisits();
				};

				_noVisits = FindViewById<TextView>(Resource.Id.tvnovisits);
				_visitList = FindViewById<RecyclerView>(Resource.Id.recentvisits_recyclerView);
				_btnMessageCenter = FindViewById<Button>(Resource.Id.btnMessageCenter);
				_tvDorvoraHealthServices = FindViewById<TextView>(Resource.Id.TvDorvoraHealthServices);
                _tvDorvoraHealthServices.Text = Mobile.Util.Common.Localization.Localize.TitleDorvoraHealthServices.t(this);
            }
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Failed to load visits");
				StartActivity(typeof(ErrorPageActivity));
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		/// <summary>
		/// Fetches when nothing has been loaded yet or after a survey prompt was latched, so coming
		/// back from another screen normally keeps the list already shown.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();

			if (_patientVisits == null || _promptedForVisitSurvey)
			{
				RunOnUiThread(async () =>
				{
					await GetVisits();
				});
			}
		}

		protected override void OnStart()
		{
			base.OnStart();
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

		protected override void OnRestart()
		{
			base.OnRestart();
		}

		void RefreshVisits()
		{
			RunOnUiThread(async () =>
			{
				await GetVisits();
			});
		}

		/// <summary>
		/// The SDK callback reports failure through completed=false together with a code and
		/// message; those are logged to the SDK's own error log and to the app logger.
		/// </summary>
		private void OnMessageCenterClick(object sender, System.EventArgs e)
		{
			CoreSDKManager.Instance.MessageCenter(this, (bool completed, int code, string error) =>
			{
				if (!completed)
				{									
					// Failure to report to the SDK log is swallowed so that the app logger line
					// below still runs.
					try
					{
						Dictionary<string, string> additionalInfo = new Dictionary<string, string>();
						additionalInfo.Add("Method", "LoadVisits");
						additionalInfo.Add("Error Code", code.ToString());
						additionalInfo.Add("Error Message", error);
						
						CoreSDKManager.Instance.LogSDKError("Message Center sdk call failed", "error", additionalInfo);
					}
					catch (Exception ex2)
					{ }
					Logger.Instance.Error("Visit activity BH message center failed: {0}:{1}", code, error);
				}
			});
		}

		/// <summary>
		/// Rebuilds the whole list from _patientVisits and so needs GetVisits to have set it first.
		/// Every visit falls into one section: active and not future goes to current, any future
		/// visit goes to scheduled, and the rest go to past. A header is added only for a non-empty
		/// section. For example, one active and two past visits give five entries: header, visit,
		/// header, visit, visit.
		/// </summary>
		private void LoadVisits()
		{
			var visits = new List<AbstractSectionedListItem>();

			if (User.Instance.HasCoreServices)
			{
				_tvDorvoraHealthServices.Visibility = global::Android.Views.ViewStates.Visible;
				_btnMessageCenter.Visibility = global::Android.Views.ViewStates.Visible;
				// LoadVisits runs on every refresh, so the handler is removed before it is added
				// again; this keeps one click from opening the message center more than once.
				_btnMessageCenter.Click -= OnMessageCenterClick;
				_btnMessageCenter.Click += OnMessageCenterClick;
			}
			//load any active visits
			var activeVisits = _patientVisits.FindAll(p => p.IsVisitActive && !p.IsFutureVisit);
			if (activeVisits != null && activeVisits.Count > 0)
			{
				visits.Add(new SectionedListItemHeader(GetString(Resource.String.CurrentVisits)));
				foreach (var v in activeVisits)
				{
					visits.Add(new VisitListItem(v));
				}
			}
			
			//load any scheduled visits
			var scheduledVisits = _patientVisits.FindAll(p => p.IsFutureVisit);
			if (scheduledVisits != null && scheduledVisits.Count > 0)
			{
				visits.Add(new SectionedListItemHeader(GetString(Resource.String.ScheduledVisit)));
				foreach (var v in scheduledVisits)
				{
					visits.Add(new VisitListItem(v));
				}
			}

			//load any inactive visits
			var inactiveVisits = _patientVisits.FindAll(p => !p.IsVisitActive && !p.IsFutureVisit);
			if (inactiveVisits != null && inactiveVisits.Count > 0)
			{
				visits.Add(new SectionedListItemHeader(GetString(Resource.String.PastVisits)));
				foreach (var v in inactiveVisits)
				{
					visits.Add(new VisitListItem(v));
				}
			}

			// An empty result hides the list and shows the no-visits text instead, e.g. zero
			// visits gives zero entries, so the list is Gone.
			_visitList.Visibility = visits.Count == 0 ? global::Android.Views.ViewStates.Gone : global::Android.Views.ViewStates.Visible;
			_noVisits.Visibility = visits.Count == 0 ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Gone;

			_btnMessageCenter.Visibility = User.Instance.HasCoreServices ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Gone;
			_tvDorvoraHealthServices.Visibility = User.Instance.HasCoreServices ? global::Android.Views.ViewStates.Visible : global::Android.Views.ViewStates.Gone;

			// A new adapter is created on each load, so the handlers below are attached to that
			// new instance only, and a handler on an adapter that has been replaced no longer
			// receives events.
			_visitListAdapter = new VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>(this, visits);
			_visitListAdapter.ItemClick += async (object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e) =>
			{
				await HandleVisitSelected(sender, e);
			};
			_visitListAdapter.ConfirmVisit += async (object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e) =>
			{
				await HandleVisitConfirmed(sender, e);
			};
			_visitListAdapter.CancelVisit += (object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e) =>
			{
				HandleVisitCancelled(sender, e);
			};
			_visitListAdapter.RescheduleVisit += (object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e) =>
			{
				HandleVisitRescheduled(sender, e);
			};

			// Called when survey is selected.
			_visitListAdapter.TakeSurvey += (object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e) =>
			{
				HandleTakeSurvey(sender, e);
			};

			_visitListAdapter.AddParticipantsToVisit += (object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e) =>
			{
				HandleAddParticipant(sender, e);
			};

			_visitList.SetAdapter(_visitListAdapter);
			_visitList.SetLayoutManager(new LinearLayoutManager(this)
			{
				Orientation = LinearLayoutManager.Vertical
			});
		}

		/// <summary>
		/// Checks IsFutureVisit before IsVisitActive, so a visit with both flags set takes the
		/// scheduled path, which matches the section it is shown in.
		/// </summary>
		private async System.Threading.Tasks.Task HandleVisitSelected(object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e)
		{
			PatientVisit visit = _patientVisits.Find(p => p.PatientVisitId == e.PatientVisitId);
			if (visit != null)
			{
				if (visit.IsFutureVisit)
				{
					await OnScheduledVisitSelected(visit);
				}
				else if (visit.IsVisitActive)
				{
					await OnActiveVisitSelected(visit);
				}
				else
				{
					OnInactiveVisitSelected(visit);
				}
			}
			else
			{
				Logger.Instance.Warn("VisitsActivity::HandleVisitSelected - Visit not found!");
			}
		}

		/// <summary>
		/// Asks the service to confirm the visit and sends the device registration id along with
		/// the video platform version and the camera and microphone access checks. On success the
		/// list is reloaded once the user closes the alert; on failure the service messages are
		/// shown.
		/// </summary>
		private async System.Threading.Tasks.Task HandleVisitConfirmed(object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e)
		{
			PatientVisit visit = _patientVisits.Find(p => p.PatientVisitId == e.PatientVisitId);
			if (visit != null)
			{
				ServiceResponse resp;
				// Disposing the progress view when the using block ends closes it after the await
				// finishes and before any result alert appears.
				using (new ProgressView(this, GetString(Resource.String.VisitConfirmingCaption), GetString(Resource.String.wait_title)))
				{
                    var prefs = new UserPreferences();
                    var deviceRegistrationId = new GoogleCloudMessage().GetDeviceRegistrationId();
                    resp = await Visit.ConfirmVisit(visit.PatientVisitIdEncrypted, deviceRegistrationId, VideoManager.VideoPlatformVersion, VideoManager.Instance.CheckCameraAccess(this), VideoManager.Instance.CheckMicrophoneAccess(this), true);
				}
				if (resp.Successful)
				{
					Logger.Instance.Info("Visit confirmed");
					MessageAlert.ShowAlertOk(this, GetString(Resource.String.Congratulations), GetString(Resource.String.VisitConfirmedSuccess), async () =>
					{
						await GetVisits();
					});
				}
				else
				{
					MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.VisitConfirming, resp.Messages);
				}
			}
			else
			{
				Logger.Instance.Warn("VisitsActivity::HandleVisitConfirmed - Visit not found!");
			}
		}

		/// <summary>
		/// Runs the cancel call only after the user answers yes. Whether the visit has a scheduled
		/// start time is sent to the service and also chooses which success message is shown.
		/// </summary>
		private void HandleVisitCancelled(object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e)
		{
			var visit = _patientVisits.Find(p => p.PatientVisitId == e.PatientVisitId);
			if (visit != null)
			{
				MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.CancelVisit), GetString(Resource.String.CancelConfirmation), async () =>
				{
					ServiceResponse resp = null;
					using (new ProgressView(this, GetString(Resource.String.VisitCancelling), GetString(Resource.String.wait_title)))
					{
						resp = await Visit.CancelVisit(visit.PatientVisitIdEncrypted, visit.ScheduledStartDateTime != null);
					}
					if (resp.Successful)
					{
						Logger.Instance.Info("Visit canceled");
						MessageAlert.ShowAlertOk(this, Resource.String.CancelVisitTitle, visit.ScheduledStartDateTime != null ? Resource.String.VisitCancelledSuccess : Resource.String.VisitCancelledSuccessUnscheduled, async () =>
						{
							await GetVisits();
						});
					}
					else
					{
						MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.CancelingVisit, resp.Messages);
					}
				}, null);
			}
			else
			{
				Logger.Instance.Warn("VisitsActivity::HandleVisitCancelled - Visit not found!");
			}
		}

		/// <summary>
		/// Asks for confirmation, then calls the reschedule service with false as its flag, and
		/// reloads the list after the success alert is closed.
		/// </summary>
		private void HandleVisitRescheduled(object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e)
		{
			var visit = _patientVisits.Find(p => p.PatientVisitId == e.PatientVisitId);
			if (visit != null)
			{
				MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.RescheduleVisit), GetString(Resource.String.RescheduleMessage), async () =>
				{
					ServiceResponse resp = null;
					using (new ProgressView(this, GetString(Resource.String.VisitRescheduling), GetString(Resource.String.wait_title)))
					{
						resp = await Visit.RescheduleVisit(visit.PatientVisitIdEncrypted, false);
					}
					if (resp.Successful)
					{
						Logger.Instance.Info("Visit Rescheduled");
						MessageAlert.ShowAlertOk(this, Resource.String.ReschedulingVisit, Resource.String.RescheduleSuccess, async () =>
						{
							await GetVisits();
						});
					}
					else
					{
						MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.VisitConfirming, resp.Messages);
					}
				}, null);
			}
			else
			{
				Logger.Instance.Warn("VisitsActivity::HandleVisitRescheduled - Visit not found!");
			}
		}

		// Handles survey request.
		private void HandleTakeSurvey(object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e)
		{
			// Opening the survey waits for a yes from the user, but the service notification below
			// is queued right away and runs whatever the dialog answer is.
			var visit = _patientVisits.Find(p => p.PatientVisitId == e.PatientVisitId);
			if (visit != null)
			{
				MessageAlert.ShowAlertYesNo(this, GetString(Resource.String.SurveyConfirmationTitle), string.Format(GetString(Resource.String.SurveyConfirmationMessage), GetString(Resource.String.ServiceTitle)), () =>
				{
					var webViewIntent = new global::Android.Content.Intent(ApplicationContext, typeof(WebViewActivity));
					webViewIntent.PutExtra(ApplicationSession.EXTRA_WEBVIEW_TITLE, GetString(Resource.String.TitleSurvey));
					webViewIntent.PutExtra(ApplicationSession.EXTRA_REFERENCE_DOCUMENT_URL, visit.SurveyUrl);
					StartActivity(webViewIntent);
				}, null);

				// Notify the service the survey request.
				System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(async (a) =>
				{
					if ((await Visit.SurveyIssued(visit.PatientVisitIdEncrypted)).Successful)
					{
						visit.PromptForSurvey = false;
						RunOnUiThread(() =>
						{
							_visitListAdapter.NotifyDataSetChanged();
						});
					}
				}));
			}
			else
			{
				Logger.Instance.Warn("VisitsActivity::HandleTakeSurvey - Visit not found!");
			}
		}

		private void HandleAddParticipant(object sender, VisitSectionedRecyclerViewAdapter<AbstractSectionedListItem>.VisitClickEventArgs e)
		{
			var visit = _patientVisits.Find(p => p.PatientVisitId == e.PatientVisitId);
			if (visit != null)
			{
				var participantIntent = new global::Android.Content.Intent(this, typeof(ParticipantsActivity));
				participantIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_VISIT_ID_ENCRYPTED, visit.PatientVisitIdEncrypted);
				this.StartActivity(participantIntent);
			}
			else
			{
				Logger.Instance.Warn("VisitsActivity::HandleAddParticipant - Visit not found!");
			}
		}

		/// <summary>
		/// Works only inside the connect window from the user's scheduled-visit duration. If the
		/// visit request is complete it enters the waiting room as an active visit would; otherwise
		/// it loads the request and opens the scheduled-visit wizard.
		/// </summary>
		private async System.Threading.Tasks.Task OnScheduledVisitSelected(PatientVisit scheduledVisit)
		{
			//can we connect?
			if (scheduledVisit.CanConnectToScheduledVisit(User.Instance.GetScheduledVisitConnectDuration()))
			{
				if (scheduledVisit.IsRequestComplete)
				{
					Visit visit = Visit.MakeVisit(scheduledVisit);

					var startCaption = GetString(Resource.String.VisitStartingCaption);
					var wait = GetString(Resource.String.wait_title);
					ServiceResponse resp = null;

					using (new ProgressView(this, startCaption, wait))
					{
						resp = await visit.EnterWaitingRoom(scheduledVisit.PatientVisitIdEncrypted, new GoogleCloudMessage().GetDeviceRegistrationId(), VideoManager.VideoPlatformVersion, UIHelper.VideoCapable(scheduledVisit, this), UIHelper.MicCapable(scheduledVisit, this), true);
					}
					if (resp != null)
					{
						if (resp.Successful)
						{
							if (scheduledVisit.IsInWaitingRoom)
							{
								UIHelper.LaunchWaitingRoomActivity(this, visit);
							}
							else
							{
								UIHelper.LaunchExamRoomActivity(this, visit);
							}
							// Closes this list once the user moves on to the waiting or exam room.
							Finish();
						}
						else
						{
							MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.VisitStarting, resp.Messages);
						}
					}
				}
				else
				{
					// Finish runs whether or not the request lookup succeeded, so a failed lookup
					// still closes this screen without opening the wizard.
					RunOnUiThread(async () =>
					{
						UpdateVisitRequestResponse visitReq;
						using (new ProgressView(this, Localize.TextPleaseWait.t(this))) {
							visitReq = await Visit.GetVisitRequest(scheduledVisit.PatientVisitIdEncrypted);
						}
						if (visitReq.Successful)
						{
							await UIHelper.StartScheduledVisitWizard(this, scheduledVisit, visitReq.GetUpdateVisitRequestResponse);
						}
						Finish();
					}); 		
				}
			}
			else if (scheduledVisit.IsFutureVisit)
			{
				//if visit is not within the time range..
				MessageAlert.ShowAlertOk(this, GetString(Resource.String.EarlyVisit), string .Format(GetString(Resource.String.EarlyScheduledVisitMessage), User.Instance.GetScheduledVisitConnectDuration()));
			}
		}

		/// <summary>
		/// Enters the waiting room through the service, then opens the waiting room or exam room
		/// depending on IsInWaitingRoom. A null response shows nothing to the user.
		/// </summary>
		private async System.Threading.Tasks.Task OnActiveVisitSelected(PatientVisit activeVisit)
		{
			Visit visit = Visit.MakeVisit(activeVisit);
			var startCaption = GetString(Resource.String.VisitStartingCaption);
			var wait = GetString(Resource.String.wait_title);
			ServiceResponse resp = null;

			using (new ProgressView(this, startCaption, wait))
			{
				resp = await visit.EnterWaitingRoom(activeVisit.PatientVisitIdEncrypted, new GoogleCloudMessage().GetDeviceRegistrationId(), VideoManager.VideoPlatformVersion, UIHelper.VideoCapable(activeVisit, this), UIHelper.MicCapable(activeVisit, this), true);
			}
			if (resp != null)
			{
				if (resp.Successful)
				{
					if (activeVisit.IsInWaitingRoom)
					{
						UIHelper.LaunchWaitingRoomActivity(this, visit);
					}
					else
					{
                        // Set before the exam room opens so that the screen built from this visit
                        // starts with the provider-ready prompt.
                        activeVisit.ShowProviderReadyPrompt = true;
						UIHelper.LaunchExamRoomActivity(this, visit);
					}
					Finish();
				}
				else
				{
					MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.VisitStarting, resp.Messages);
				}
			}
		}

		/// <summary>
		/// Only a visit whose discharge is complete opens the discharge screen; any other closed
		/// visit just shows a closed-visit alert.
		/// </summary>
		private void OnInactiveVisitSelected(PatientVisit inactiveVisit)
		{
			if(inactiveVisit.IsDischargeComplete)
			{
				// Once true, the flag stays latched; a later visit without a survey prompt cannot
				// turn it back to false.
				if (!_promptedForVisitSurvey)
				{
					_promptedForVisitSurvey = inactiveVisit.PromptForSurvey;
				}

				//bring user to discharge screen
				var visitPage = new global::Android.Content.Intent(this, typeof(DischargeActivity));
				visitPage.PutExtra(ApplicationSession.EXTRA_NOTIF_ENCRYPTED_VISIT_ID, inactiveVisit.PatientVisitIdEncrypted);
				StartActivity(visitPage);
			}
			else
			{
				MessageAlert.ShowAlertOk(this, GetString(Resource.String.VisitClosed), GetString(Resource.String.VisitClosedMessage));
			}
		}

		/// <summary>
		/// Hides the no-visits text while the request is in flight so it does not show alongside
		/// the spinner; LoadVisits sets it again from the result.
		/// </summary>
		private async System.Threading.Tasks.Task GetVisits()
		{
			try
			{
				_noVisits.Visibility = global::Android.Views.ViewStates.Gone;
				Visit visit = new Visit();
				_swipeRefreshLayout.Refreshing = true;
				var resp = await visit.GetVisits();
				_swipeRefreshLayout.Refreshing = false;
				if (resp.Successful)
				{
					Logger.Instance.Info("Retrieved recent visits");
					// The list is replaced only on success, so after a failed refresh the handlers
					// keep working against the previous data.
					_patientVisits = visit.PatientVisits;
					LoadVisits();                                             
				}
				else
				{
					MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.VisitStarting, resp.Messages);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Failed to get recent visits");
				// Stops the spinner here too, since an exception thrown by the fetch skips the
				// reset above.
				_swipeRefreshLayout.Refreshing = false;
			}
		}
	}
}
