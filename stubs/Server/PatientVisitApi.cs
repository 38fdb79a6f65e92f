// Stand-in for the backend's visit services (requesting a visit, waiting room, participants, history, discharge).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
    public partial class Api
    {
        // VisitStatus as the app reads it.
        internal const int REQUESTED = 0, REQUEST_COMPLETE = 1, WAITING_ROOM = 2, IN_EXAM = 3, EXAM_COMPLETE = 4, DISCHARGE_COMPLETE = 5, CANCELLED = 6;

        static int Status(JsonObject v) => (int)(Json.L(v, "VisitStatus") ?? 0);

        static bool Closed(JsonObject v) => Status(v) >= EXAM_COMPLETE;

        static DateTime? ScheduledStart(JsonObject v) => Json.S(v, "ScheduledStartDateTime") is string s ? DateTime.Parse(s).ToUniversalTime() : (DateTime?)null;

        // The visits of the user's patients (server records).
        IEnumerable<JsonObject> VisitsOf(JsonObject user)
        {
            var ids = UserPatients(user).Select(p => Json.S(p, "PatientIdEncrypted")).ToList();
            // Newest first, as the app lists them.
            return _store.Arr("Visits").OfType<JsonObject>().Where(v => ids.Contains(Json.S(v, "PatientIdEncrypted")))
                .OrderByDescending(v => DateTime.TryParse(Json.S(v, "VisitDate"), out var d) ? d.ToUniversalTime() : DateTime.MinValue);
        }

        bool Owned(string patientIdEncrypted) => _store.Arr("Users").OfType<JsonObject>().Any(u => (u["PatientIds"] as JsonArray).Any(i => (string)i == patientIdEncrypted));
        static bool IsActiveVisit(JsonObject v) => Status(v) == WAITING_ROOM || Status(v) == IN_EXAM || (ScheduledStart(v) > DateTime.UtcNow && !Closed(v));

        // The visit as the app's PatientVisit has it.
        JsonObject VisitView(JsonObject v)
        {
            var view = Json.Pick(v, "PatientVisitId", "PatientVisitIdEncrypted", "PatientIdEncrypted", "PatientFullName", "RequestingUserIdEncrypted", "VisitStatus",
                "VisitDate", "ScheduledStartDateTime", "ScheduledEndDateTime", "CommunicationMethod", "VisitPhoneNumber", "VisitReason", "VisitNotes",
                "PatientCopay", "IsConfirmed", "IsReducedFlow", "CreatedFromExternalSource", "PromptForSurvey", "SurveyUrl");
            view["VisitState"] = Json.S(_store.Find("States", "Id", Json.S(v, "StateId")), "Abbreviation");
            var doctor = _store.Find("Doctors", "DoctorIdEncrypted", Json.S(v, "DoctorIdEncrypted") ?? Json.S(v, "ProviderIdEncrypted"));
            if (doctor != null) view["Doctor"] = DoctorView(doctor);
            if (Status(v) == WAITING_ROOM || Status(v) == IN_EXAM) view["VideoProvider"] = VideoSession(v);
            return view;
        }

        static JsonObject DoctorView(JsonObject d) => Json.Pick(d, "DoctorIdEncrypted", "FirstName", "LastName", "DisplayName", "DisplayNameLong", "Description", "PictureUrl");

        static JsonObject ProviderView(JsonObject d) => Json.Pick(d, "ProviderIdEncrypted", "DisplayNameShort", "DisplayNameLong", "Biography", "ProfilePictureUrl", "Specialties");

        JsonObject VisitOf(Req r, string visitIdEncrypted)
        {
            var v = _store.Find("Visits", "PatientVisitIdEncrypted", visitIdEncrypted) ?? throw new ApiError("visit_notfound", "That visit was not found.", 404);
            if (r.User != null) PatientOf(r, Json.S(v, "PatientIdEncrypted"));
            return v;
        }

        JsonObject Visit(Req r) => VisitOf(r, r.S("VisitIdEncrypted"));

        static void SetStatus(JsonObject v, int status) => v["VisitStatus"] = status;

        JsonObject ServiceLine(JsonObject v) => _store.Find("ServiceLines", "Id", Json.S(v, "ServiceLineId"));

        // The fee: the service line's copay (or the plan's), less any coupon, never below 0.
        decimal VisitFee(JsonObject v)
        {
            var sl = ServiceLine(v);
            decimal fee = sl != null ? Json.D(sl, "Copay") : Json.D(_store.Obj("Plan"), "Copay");
            var coupon = _store.Find("Coupons", "Code", Json.S(v, "CouponCode"));
            if (coupon != null) fee = fee * (100 - Json.D(coupon, "PercentOff")) / 100 - Json.D(coupon, "AmountOff");
            fee = Math.Max(0, Math.Round(fee, 2));
            v["PatientCopay"] = fee;
            return fee;
        }

        JsonObject State(long? id) => _store.Find("States", "Id", id?.ToString()) ?? throw new ApiError("visit_state_invalid", "Please choose a valid state.");

        JsonArray ServiceLinesFor(JsonObject v)
        {
            string abbr = Json.S(_store.Find("States", "Id", Json.S(v, "StateId")), "Abbreviation");
            return Json.Array(_store.Arr("ServiceLines").OfType<JsonObject>().Where(sl => Json.B(sl, "Available") && (sl["States"] as JsonArray).Any(s => (string)s == abbr)).Select(sl => Json.Copy(sl, "States", "Specialty")));
        }

        JsonObject DoctorFor(JsonObject v)
        {
            string abbr = Json.S(_store.Find("States", "Id", Json.S(v, "StateId")), "Abbreviation");
            var chosen = _store.Find("Doctors", "ProviderIdEncrypted", Json.S(v, "ProviderIdEncrypted"));
            return chosen ?? _store.Arr("Doctors").OfType<JsonObject>().Where(d => abbr == null || (d["LicensedStates"] as JsonArray).Any(s => (string)s == abbr))
                .OrderByDescending(d => Treats(d, ServiceLine(v))).ThenByDescending(d => Json.B(d, "OnCall")).FirstOrDefault();
        }

        // Whether a doctor practises the specialty a service line needs (any line without one).
        static bool Treats(JsonObject doctor, JsonObject line) => line == null || Json.S(line, "Specialty") == null || (doctor["Specialties"] as JsonArray).Any(s => (string)s == Json.S(line, "Specialty"));

        static JsonObject VideoSession(JsonObject v) => new JsonObject
        {
            ["SessionId"] = "session-" + Json.S(v, "PatientVisitIdEncrypted"), ["ApiKey"] = "stand-in",
            ["Token"] = "video-" + Json.S(v, "PatientVisitIdEncrypted"), ["ConferenceLoggingToken"] = "log-" + Json.S(v, "PatientVisitIdEncrypted")
        };

        JsonArray Participants(JsonObject v) => v["Participants"] as JsonArray ?? (JsonArray)(v["Participants"] = new JsonArray());

        JsonObject Participant(JsonObject v, string id) => Participants(v).OfType<JsonObject>().FirstOrDefault(p => Json.S(p, "ParticipantIdEncrypted") == id)
            ?? throw new ApiError("participant_notfound", "That participant was not found.", 404);

        JsonObject AllParticipants(JsonObject v)
        {
            var patient = _store.Find("Patients", "PatientIdEncrypted", Json.S(v, "PatientIdEncrypted"));
            var all = new JsonArray(new JsonObject
            {
                ["ParticipantIdEncrypted"] = "patient-" + Json.S(v, "PatientIdEncrypted"), ["VisitIdEncrypted"] = Json.S(v, "PatientVisitIdEncrypted"),
                ["ParticipantName"] = FullName(patient), ["VisitParticipantTypeId"] = 1, ["VideoId"] = "1", ["IsConnected"] = Status(v) == IN_EXAM
            });
            var doctor = _store.Find("Doctors", "DoctorIdEncrypted", Json.S(v, "DoctorIdEncrypted"));
            if (doctor != null) all.Insert(0, new JsonObject // the provider first: the one guests see in the main view
            {
                ["ParticipantIdEncrypted"] = "provider-" + Json.S(doctor, "DoctorIdEncrypted"), ["VisitIdEncrypted"] = Json.S(v, "PatientVisitIdEncrypted"),
                ["ParticipantName"] = Json.S(doctor, "DisplayNameLong"), ["VisitParticipantTypeId"] = 2, ["VideoId"] = "2", ["IsConnected"] = Status(v) == IN_EXAM
            });
            foreach (var p in Participants(v).OfType<JsonObject>()) all.Add(ParticipantView(p));
            return new JsonObject { ["AllParticipants"] = all };
        }

        JsonObject Invite(Req r, JsonObject v, JsonObject p)
        {
            string name = r.S("Name"), email = r.S("Email");
            if (string.IsNullOrWhiteSpace(name)) throw new ApiError("validation_participant_name_empty", "Please enter the guest's name.");
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
            bool changed = Json.S(p, "ParticipantEmail") != email || Json.S(p, "ParticipantName") != name;
            p["ParticipantName"] = name;
            p["ParticipantEmail"] = email;
            if (r.B("SendInviteNow") && (changed || !r.B("ResendOnlyOnUpdate")))
            {
                p["InviteSent"] = true;
                _store.Add("Outbox", new JsonObject { ["To"] = email, ["Subject"] = "Join a video visit", ["Token"] = Json.S(p, "Token") });
            }
            return new JsonObject { ["Participant"] = ParticipantView(p) };
        }

        static JsonObject ParticipantView(JsonObject p) => Json.Pick(p, "ParticipantIdEncrypted", "VisitIdEncrypted", "ParticipantName", "ParticipantEmail", "VisitParticipantTypeId", "VideoId", "IsConnected");

        JsonObject ScheduledWindow(JsonObject v)
        {
            var start = ScheduledStart(v) ?? throw new ApiError("visit_notscheduled", "This is not a scheduled visit.");
            if (Status(v) == CANCELLED) return Reason("cancelled", "Visit cancelled", "This visit has been cancelled.");
            if (DateTime.UtcNow < start.AddMinutes(-15)) return Reason("too_early", "Too early", "You can connect 15 minutes before your visit starts.");
            if (DateTime.UtcNow > start.AddHours(1)) return Reason("too_late", "Visit time has passed", "This visit's time has passed. Please reschedule.");
            return Reason("valid", null, null);
        }

        static JsonObject Reason(string code, string title, string message) => new JsonObject { ["ReasonCode"] = code, ["Title"] = title, ["Message"] = message };

        void AddPatientVisit()
        {
            On("PatientVisit/GetVisits", true, r => new JsonObject { ["PatientVisits"] = Json.Array(VisitsOf(r.User).Where(v => Status(v) != CANCELLED).Select(VisitView)) });
            On("PatientVisit/GetActiveVisits", true, r => new JsonObject { ["PatientVisits"] = Json.Array(VisitsOf(r.User).Where(IsActiveVisit).Select(VisitView)) });

            On("PatientVisit/Initiate", true, r =>
            {
                if (r.S("VisitIdEncrypted") != null) Visit(r);
                return new JsonObject
                {
                    ["States"] = _store.Arr("States").DeepClone(), ["Patients"] = PatientsOf(r.User), ["VisitReasons"] = _store.Arr("VisitReasons").DeepClone(),
                    ["PregnancyAnswers"] = _store.Arr("PregnancyAnswers").DeepClone(), ["TermsAndConditionsUrl"] = Json.S(_store.State, "TermsAndConditionsUrl"),
                    ["HipaaUrl"] = Json.S(_store.State, "HipaaUrl"), ["ConsentString"] = "I agree to the {{TERMS_AND_CONDITIONS}} and the {{PRIVACY_POLICY}}.",
                    ["ConsentValueOne"] = "Terms and Conditions", ["ConsentValueTwo"] = "Privacy Policy",
                    ["IsSelectProviderQuestionEnabled"] = true, ["IsLastDoctorVisitQuestionEnabled"] = true, ["PharmacySelectionRequired"] = true,
                    ["ScheduledVisitExitMessage"] = "Leave the visit? You can come back before it starts.", ["OnDemandVisitExitMessage"] = "Cancel this visit request?"
                };
            });

            On("PatientVisit/VisitRequests", true, r =>
            {
                var patient = PatientOf(r, r.S("PatientIdEncrypted"));
                var state = State(r.L("VisitStateId"));
                if (!Json.B(state, "IsSupportedState")) throw new ApiError("visit_state_unsupported", "Visits are not available in " + Json.S(state, "Name") + ".");
                if (VisitsOf(r.User).Any(x => Json.S(x, "PatientIdEncrypted") == Json.S(patient, "PatientIdEncrypted") && Status(x) >= WAITING_ROOM && Status(x) <= IN_EXAM))
                    throw new ApiError("visit_alreadyactive", "This patient already has a visit in progress.");
                long id = _store.NextId();
                var v = _store.Add("Visits", new JsonObject
                {
                    ["PatientVisitIdEncrypted"] = "V" + id, ["PatientVisitId"] = id, ["PatientIdEncrypted"] = Json.S(patient, "PatientIdEncrypted"),
                    ["PatientFullName"] = FullName(patient), ["VisitDate"] = DateTime.UtcNow.ToString("o"), ["VisitType"] = r.S("VisitType") ?? "ondemand",
                    ["StateId"] = Json.L(state, "Id"), ["CommunicationMethod"] = "video", ["RequestingUserIdEncrypted"] = Json.S(r.User, "UserIdEncrypted")
                });
                SetStatus(v, REQUESTED);
                return new JsonObject { ["VisitId"] = "V" + id, ["ServiceLines"] = ServiceLinesFor(v) };
            });
            On("PatientVisit/GetServiceLines", true, r => { var v = Visit(r); return new JsonObject { ["VisitId"] = Json.S(v, "PatientVisitIdEncrypted"), ["ServiceLines"] = ServiceLinesFor(v) }; });

            On("PatientVisit/UpdateVisitRequest", true, r =>
            {
                var v = Visit(r);
                var q = r.O("Request") ?? new JsonObject();
                if (Json.L(q, "StateId") != null) { State(Json.L(q, "StateId")); v["StateId"] = Json.L(q, "StateId"); }
                if (Json.S(q, "PatientId") != null) v["PatientIdEncrypted"] = Json.S(PatientOf(r, Json.S(q, "PatientId")), "PatientIdEncrypted");
                if (Json.S(q, "ServiceLineId") != null)
                {
                    if (!ServiceLinesFor(v).Any(sl => Json.S(sl, "Id") == Json.S(q, "ServiceLineId"))) throw new ApiError("visit_serviceline_invalid", "That service is not available in the chosen state.");
                    v["ServiceLineId"] = Json.S(q, "ServiceLineId");
                }
                if (Json.S(q, "ProviderId") != null) v["ProviderIdEncrypted"] = Json.S(q, "ProviderId");
                if (Json.S(q, "CouponCode") != null && _store.Find("Coupons", "Code", Json.S(q, "CouponCode")) != null) v["CouponCode"] = Json.S(q, "CouponCode");
                foreach (var (from, to) in new[] { ("Reason", "VisitReason"), ("PhoneNumber", "VisitPhoneNumber"), ("PharmacyId", "PharmacyId"), ("CommunicationMethod", "CommunicationMethod"), ("LastDoctorVisitDate", "LastDoctorVisitDate") })
                    if (q[from] != null) v[to] = q[from].DeepClone();
                q["Copay"] = VisitFee(v);
                q["CouponCode"] = Json.S(v, "CouponCode");
                v["Request"] = q.DeepClone();
                return new JsonObject { ["GetUpdateVisitRequestResponse"] = q.DeepClone() };
            });
            On("PatientVisit/GetVisitRequest", true, r =>
            {
                var v = Visit(r);
                var q = (v["Request"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                q["Copay"] = VisitFee(v);
                q["ServiceLineId"] = Json.S(v, "ServiceLineId");
                q["VisitType"] = Json.S(v, "VisitType");
                q["ScheduledStart"] = Json.S(v, "ScheduledStartDateTime");
                q["ScheduledEnd"] = Json.S(v, "ScheduledEndDateTime");
                q["CommunicationMethod"] = Json.S(v, "CommunicationMethod");
                q["PhoneNumber"] = Json.S(v, "VisitPhoneNumber");
                q["PatientId"] = Json.S(v, "PatientIdEncrypted");
                q["StateId"] = Json.L(v, "StateId");
                var line = ServiceLine(v);
                if (line != null)
                {
                    q["ServiceLineOptimizedScheduledVisit"] = Json.Copy(line, "States", "Specialty");
                    q["ServiceLineNameOptimizedScheduledVisit"] = Json.S(line, "DisplayName");
                    q["RetailInsuranceCaptureEnabled"] = Json.B(line, "RetailInsuranceCaptureEnabled");
                    q["ServiceLineVisitConsentEnabled"] = !string.IsNullOrEmpty(Json.S(line, "VisitConsentText"));
                    q["ServiceLineVisitConsentText"] = Json.S(line, "VisitConsentText");
                }
                return new JsonObject { ["GetUpdateVisitRequestResponse"] = q };
            });
            On("PatientVisit/UpdateServiceLineWithRTE", true, r =>
            {
                var v = Visit(r);
                if (!ServiceLinesFor(v).Any(sl => Json.S(sl, "Id") == r.S("ServiceLineId"))) throw new ApiError("visit_serviceline_invalid", "That service is not available in the chosen state.");
                v["ServiceLineId"] = r.S("ServiceLineId");
                return new JsonObject { ["Copay"] = VisitFee(v) };
            });
            On("PatientVisit/ApplyCoupon", true, r =>
            {
                var v = Visit(r);
                if (_store.Find("Coupons", "Code", r.S("CouponCode")?.Trim()) == null) throw new ApiError("coupon_invalid", "That coupon code is not valid.");
                v["CouponCode"] = r.S("CouponCode").Trim();
                return new JsonObject { ["Copay"] = VisitFee(v) };
            });

            On("PatientVisit/Start", true, r =>
            {
                var patient = PatientOf(r, r.S("PatientIdEncrypted"));
                State(r.L("StateId"));
                if (string.IsNullOrWhiteSpace(r.S("VisitReason"))) throw new ApiError("validation_reason_empty", "Please tell us the reason for your visit.");
                long id = _store.NextId();
                var v = _store.Add("Visits", new JsonObject
                {
                    ["PatientVisitIdEncrypted"] = "V" + id, ["PatientVisitId"] = id, ["PatientIdEncrypted"] = Json.S(patient, "PatientIdEncrypted"),
                    ["PatientFullName"] = FullName(patient), ["VisitDate"] = DateTime.UtcNow.ToString("o"), ["VisitType"] = "ondemand",
                    ["StateId"] = r.L("StateId"), ["VisitReason"] = r.S("VisitReason"), ["VisitPhoneNumber"] = r.S("PhoneNumber"),
                    ["CommunicationMethod"] = r.S("CommunicationMethod") ?? "video", ["ProviderIdEncrypted"] = r.S("DoctorIdEncrypted")
                });
                SetStatus(v, REQUEST_COMPLETE);
                VisitFee(v);
                var doctor = DoctorFor(v);
                return new JsonObject { ["PatientVisit"] = VisitView(v), ["VideoProvider"] = VideoSession(v), ["Doctor"] = doctor == null ? null : DoctorView(doctor) };
            });

            // Field updates on a visit being requested.
            void Field(string method, string field, Func<Req, JsonNode> value, Action<Req, JsonObject> check = null) => On("PatientVisit/" + method, true, r =>
            {
                var v = Visit(r);
                if (Closed(v)) throw new ApiError("visit_closed", "This visit can no longer be changed.");
                check?.Invoke(r, v);
                v[field] = value(r)?.DeepClone();
                return null;
            });
            Field("UpdateReason", "VisitReason", r => r.Body["Reason"], (r, v) => { if (string.IsNullOrWhiteSpace(r.S("Reason"))) throw new ApiError("validation_reason_empty", "Please tell us the reason for your visit."); });
            Field("UpdateState", "StateId", r => r.Body["StateId"], (r, v) => State(r.L("StateId")));
            Field("UpdateCommunicationMethod", "CommunicationMethod", r => r.Body["CommunicationMethod"], (r, v) =>
            {
                if (r.S("CommunicationMethod") != "video" && r.S("CommunicationMethod") != "phone") throw new ApiError("visit_communication_invalid", "Choose video or phone.");
            });
            Field("UpdateProvider", "ProviderIdEncrypted", r => r.Body["ProviderIdEncrypted"], (r, v) =>
            {
                if (r.S("ProviderIdEncrypted") != null) r.Need("Doctors", "ProviderIdEncrypted", r.S("ProviderIdEncrypted"), "Provider");
            });
            Field("UpdateLastDoctorVisitDate", "LastDoctorVisitDate", r => r.Body["Date"]);
            Field("UpdatePharmacy", "PharmacyId", r => r.Body["PharmacyId"], (r, v) => { if (r.L("PharmacyId") != null) r.Need("Pharmacies", "PharmacyID", r.S("PharmacyId"), "Pharmacy"); });
            Field("UpdatePhoneNumber", "VisitPhoneNumber", r => r.Body["PhoneNumber"], (r, v) =>
            {
                if ((r.S("PhoneNumber") ?? "").Count(char.IsDigit) != 10) throw new ApiError("validation_phone_invalid", "Please enter a 10-digit phone number.");
            });
            Field("UpdateHardwareCapabilities", "Hardware", r => new JsonObject { ["Video"] = r.B("VideoCapable"), ["Mic"] = r.B("MicCapable"), ["Speaker"] = r.B("SpeakerCapable"), ["Version"] = r.S("VideoPlatformVersion") });
            Field("UpdatePatient", "PatientIdEncrypted", r => r.Body["PatientIdEncrypted"], (r, v) =>
            {
                var p = PatientOf(r, r.S("PatientIdEncrypted"));
                if (r.L("Height") is long h && h > 0) (p["Contact"] as JsonObject)["StatedHeight"] = h;
                if (r.L("Weight") is long w && w > 0) (p["Contact"] as JsonObject)["StatedWeight"] = w;
            });

            On("PatientVisit/EnterWaitingRoom", true, r =>
            {
                var v = Visit(r);
                if (Closed(v)) throw new ApiError("Visit_NoLongerHasAccess", "This visit is no longer available.");
                bool scheduled = ScheduledStart(v) != null;
                if (!scheduled && Status(v) == REQUESTED) throw new ApiError("visit_notconfirmed", "Please submit the visit request first.");
                if (!scheduled && !Json.B(v, "Paid") && VisitFee(v) > 0) throw new ApiError("billing_required", "Payment is required before you enter the waiting room.", 402);
                if (scheduled && Json.S(ScheduledWindow(v), "ReasonCode") != "valid") throw new ApiError("visit_notopen", "This visit is not open yet.");
                var doctor = DoctorFor(v);
                v["DoctorIdEncrypted"] = Json.S(doctor, "DoctorIdEncrypted");
                if (Status(v) != IN_EXAM) SetStatus(v, WAITING_ROOM);
                v["EnteredWaitingRoom"] = DateTime.UtcNow.ToString("o");
                return new JsonObject
                {
                    ["Doctor"] = doctor == null ? null : DoctorView(doctor), ["VideoProvider"] = VideoSession(v),
                    ["PatientExamClientProviderOnDemandVisitMessage"] = "Your provider is ready. Tap OK to start the video visit.",
                    ["PatientExamDorvoraProviderOnDemandVisitMessage"] = "Your provider has joined from outside the practice. Tap OK to start the video visit."
                };
            });
            On("PatientVisit/ParticipantEnterExamRoom", false, r =>
            {
                var v = r.Need("Visits", "PatientVisitIdEncrypted", r.S("VisitIdEncrypted"), "Visit");
                var p = Participant(v, r.S("ParticipantIdEncrypted"));
                if (Status(v) != WAITING_ROOM && Status(v) != IN_EXAM) throw new ApiError("Visit_NoLongerHasAccess", "This visit is not in progress.");
                p["IsConnected"] = true;
                var doctor = DoctorFor(v);
                return new JsonObject { ["Doctor"] = doctor == null ? null : DoctorView(doctor), ["VideoProvider"] = VideoSession(v) };
            });
            On("PatientVisit/VideoStarted", true, r => { var v = Visit(r); if (Status(v) != WAITING_ROOM && Status(v) != IN_EXAM) throw new ApiError("visit_notactive", "This visit is not in progress."); SetStatus(v, IN_EXAM); return null; });
            On("PatientVisit/CancelVisit", true, r =>
            {
                var v = Visit(r);
                if (Status(v) >= IN_EXAM) throw new ApiError("visit_cannotcancel", "This visit can no longer be cancelled.");
                SetStatus(v, CANCELLED);
                return null;
            });
            On("PatientVisit/ConfirmVisit", true, r =>
            {
                var v = Visit(r);
                if (ScheduledStart(v) == null || Closed(v)) throw new ApiError("visit_cannotconfirm", "This visit can't be confirmed.");
                v["IsConfirmed"] = true;
                return null;
            });
            On("PatientVisit/RescheduleVisit", true, r =>
            {
                var v = Visit(r);
                if (ScheduledStart(v) == null) throw new ApiError("visit_notscheduled", "This is not a scheduled visit.");
                if (Json.B(v, "RescheduleRequested") && !r.B("ForceReschedule")) throw new ApiError("visit_reschedulepending", "A reschedule has already been requested.");
                v["RescheduleRequested"] = true;
                return null;
            });
            On("PatientVisit/SendReminder", true, r =>
            {
                var v = Visit(r);
                var contact = _store.Find("Patients", "PatientIdEncrypted", Json.S(v, "PatientIdEncrypted"))?["Contact"];
                _store.Add("Outbox", new JsonObject { ["To"] = Json.S(contact, "EmailAddress") ?? Json.S(r.User, "Email"), ["Subject"] = "Visit reminder", ["Visit"] = Json.S(v, "PatientVisitIdEncrypted") });
                return null;
            });
            On("PatientVisit/SurveyIssued", true, r => { var v = Visit(r); v["SurveyIssued"] = true; v["PromptForSurvey"] = false; if (v["Discharge"] is JsonObject d) d["PromptForSurvey"] = false; return null; });
            On("PatientVisit/RequestMedicalReleaseForm", true, r =>
            {
                var v = Visit(r);
                if (string.IsNullOrWhiteSpace(r.S("Email")) || !r.S("Email").Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
                _store.Add("Outbox", new JsonObject { ["To"] = r.S("Email"), ["Subject"] = "Medical release form", ["Visit"] = Json.S(v, "PatientVisitIdEncrypted") });
                return null;
            });

            On("PatientVisit/GetAverageWaitTime", true, r =>
            {
                var waiting = _store.Arr("Visits").OfType<JsonObject>().Where(x => Status(x) == WAITING_ROOM).OrderBy(x => Json.S(x, "EnteredWaitingRoom")).ToList();
                int ahead = waiting.Count;
                if (r.S("VisitIdEncrypted") != null) { var v = Visit(r); int i = waiting.IndexOf(v); ahead = i < 0 ? waiting.Count : i; }
                return new JsonObject { ["AverageWaitTime"] = new JsonObject
                {
                    ["DisplayWaitTime"] = true, ["WaitTime"] = TimeSpan.FromMinutes(5 + 10 * ahead).ToString(),
                    ["DisplayVisitsInQueueBeforeCurrentVisit"] = r.S("VisitIdEncrypted") != null, ["VisitsInQueueBeforeCurrentVisit"] = ahead
                } };
            });
            On("PatientVisit/GetDoctorOnCall", true, r =>
            {
                string abbr = r.L("StateId") != null ? Json.S(State(r.L("StateId")), "Abbreviation") : null;
                var doc = _store.Arr("Doctors").OfType<JsonObject>().FirstOrDefault(d => Json.B(d, "OnCall") && (abbr == null || (d["LicensedStates"] as JsonArray).Any(s => (string)s == abbr)))
                    ?? throw new ApiError("doctor_none_oncall", "No doctor is on call.", 404);
                return new JsonObject { ["DoctorOnCall"] = DoctorView(doc) };
            });
            On("PatientVisit/GetWaitingRoomAdvertisements", true, r => { Visit(r); return Json.Copy(_store.Obj("Advertisements")); });

            // Guests invited to a visit.
            On("PatientVisit/GetVisitParticipants", true, r => AllParticipants(Visit(r)));
            On("PatientVisit/InviteVisitParticipant", true, r =>
            {
                var v = Visit(r);
                if (Participants(v).Count >= 3) throw new ApiError("participant_limit", "A visit can have at most three guests.");
                var p = new JsonObject { ["ParticipantIdEncrypted"] = "G" + _store.NextId(), ["VisitIdEncrypted"] = Json.S(v, "PatientVisitIdEncrypted"),
                    ["VisitParticipantTypeId"] = 3, ["VideoId"] = (11 + Participants(v).Count).ToString(), ["IsConnected"] = false, ["Token"] = _store.NewToken() };
                var result = Invite(r, v, p);
                Participants(v).Add(p);
                return result;
            });
            On("PatientVisit/UpdateVisitParticipant", true, r => { var v = Visit(r); return Invite(r, v, Participant(v, r.S("ParticipantIdEncrypted"))); });
            On("PatientVisit/DeleteVisitParticipant", true, r =>
            {
                var v = VisitsOf(r.User).Select(x => _store.Find("Visits", "PatientVisitIdEncrypted", Json.S(x, "PatientVisitIdEncrypted")))
                    .FirstOrDefault(x => Participants(x).OfType<JsonObject>().Any(p => Json.S(p, "ParticipantIdEncrypted") == r.S("ParticipantIdEncrypted")))
                    ?? throw new ApiError("participant_notfound", "That participant was not found.", 404);
                Participants(v).Remove(Participant(v, r.S("ParticipantIdEncrypted")));
                return null;
            });
            On("PatientVisit/ValidateVisitParticipantToken", false, r =>
            {
                foreach (var v in _store.Arr("Visits").OfType<JsonObject>())
                {
                    var p = Participants(v).OfType<JsonObject>().FirstOrDefault(x => Json.S(x, "Token") == r.S("Token"));
                    if (p == null) continue;
                    if (Closed(v)) throw new ApiError("participant_visitclosed", "This visit has ended.");
                    var all = AllParticipants(v);
                    all["Participant"] = ParticipantView(p);
                    all["VideoProvider"] = VideoSession(v);
                    return all;
                }
                throw new ApiError("participant_invalidtoken", "This invitation link is not valid.", 404);
            });

            // Scheduled visits.
            On("PatientVisit/ValidateScheduledVisitToken", false, r =>
            {
                var v = r.Need("Visits", "PatientVisitIdEncrypted", r.S("VisitIdEncrypted"), "Visit");
                if (Json.S(v, "Token") == null || Json.S(v, "Token") != r.S("Token")) throw new ApiError("visit_invalidtoken", "This visit link is not valid.");
                return new JsonObject { ["UserExists"] = Owned(Json.S(v, "PatientIdEncrypted")), ["HasRequestingPersonId"] = Json.S(v, "RequestingPersonId") != null };
            });
            On("PatientVisit/ConnectToScheduledVisit", true, r =>
            {
                var v = Visit(r);
                var window = ScheduledWindow(v);
                if (Json.S(window, "ReasonCode") != "valid") throw new ApiError("visit_notopen", Json.S(window, "Message"));
                return null;
            });
            On("PatientVisit/VerifyScheduledVisitConnectionStatus", true, r => ScheduledWindow(Visit(r)));

            // History: discharge and receipt of a completed visit.
            On("PatientVisit/GetDischarge", true, r =>
            {
                var v = Visit(r);
                if (Status(v) != DISCHARGE_COMPLETE) throw new ApiError("visit_notdischarged", "This visit has no discharge yet.");
                var discharge = (JsonObject)v["Discharge"].DeepClone();
                foreach (var order in (discharge["DiagnosticOrders"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    foreach (var link in new[] { "DiagnosticOrderUrl", "DiagnosticResultUrl" })
                        if (Json.S(order, link) is string url && !url.StartsWith("http")) order[link] = r.BaseUrl + url;
                return new JsonObject
                {
                    ["Discharge"] = discharge, ["DischargeReleaseNote"] = v["DischargeReleaseNote"]?.DeepClone(),
                    ["Pharmacy"] = _store.Find("Pharmacies", "PharmacyID", Json.S(v, "PharmacyId"))?.DeepClone(),
                    ["ReferenceMaterials"] = v["ReferenceMaterials"]?.DeepClone(), ["VisitTracking"] = v["VisitTracking"]?.DeepClone()
                };
            });
            On("PatientVisit/GetReceipt", true, r =>
            {
                var v = Visit(r);
                string text = Json.S(v, "ReceiptText") ?? throw new ApiError("visit_noreceipt", "There is no receipt for this visit.", 404);
                return new JsonObject { ["Receipt"] = new JsonObject { ["Pdf"] = Pdf(text) } };
            });

            // Photos attached to a visit.
            JsonObject Images(Req r, JsonObject v) => new JsonObject
            {
                ["Uri"] = r.BaseUrl + "api/PatientVisit/Image/" + Json.S(v, "PatientVisitIdEncrypted"),
                ["PatientVisitImages"] = Json.Array((v["Images"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => Json.Pick(i, "PatientVisitImageId", "ImageFileName", "ImageUrl")))
            };
            On("PatientVisit/ImageList", true, r => Images(r, Visit(r)));
            On("PatientVisit/AddImage", true, r =>
            {
                var v = Visit(r);
                if (string.IsNullOrEmpty(r.S("Image"))) throw new ApiError("validation_image_empty", "No picture was sent.");
                var images = v["Images"] as JsonArray ?? (JsonArray)(v["Images"] = new JsonArray());
                images.Add(new JsonObject { ["PatientVisitImageId"] = _store.NextId(), ["ImageFileName"] = r.S("FileName"),
                    ["ImageUrl"] = "api/PatientVisit/Image/" + Json.S(v, "PatientVisitIdEncrypted") + "/" + r.S("FileName"), ["Data"] = r.S("Image") });
                return Images(r, v);
            });
            On("PatientVisit/RemoveImage", true, r =>
            {
                var v = Visit(r);
                var images = v["Images"] as JsonArray ?? new JsonArray();
                string name = r.S("FileName") ?? "";
                var img = images.OfType<JsonObject>().FirstOrDefault(i => name.EndsWith(Json.S(i, "ImageFileName"))) ?? throw new ApiError("image_notfound", "That picture was not found.", 404);
                images.Remove(img);
                return Images(r, v);
            });
        }

        // A one-page text document in PDF form, base64 (how the app receives PDFs).
        static string Pdf(string text) => Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n% " + text.Replace("\n", " ") + "\n%%EOF\n"));

        // A visit photo as the app's image loader fetches it (the address ImageList gives).
        public Microsoft.AspNetCore.Http.IResult Image(string visitId, string file)
        {
            lock (_store)
            {
                var img = (_store.Find("Visits", "PatientVisitIdEncrypted", visitId)?["Images"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(i => Json.S(i, "ImageFileName") == file);
                return img == null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Bytes(Convert.FromBase64String(Json.S(img, "Data")), "image/jpeg");
            }
        }

        public Microsoft.AspNetCore.Http.IResult ChartPdf(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            lock (_store)
            {
                var v = _store.Find("Visits", "PatientVisitIdEncrypted", ctx.Request.Query["visitId"]);
                if (v == null || Status(v) != DISCHARGE_COMPLETE) return Microsoft.AspNetCore.Http.Results.NotFound();
                string orderId = ctx.Request.Query["order"];
                var order = (v["Discharge"]?["DiagnosticOrders"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(o => Json.S(o, "OrderId") == orderId);
                if (orderId != null && order == null) return Microsoft.AspNetCore.Http.Results.NotFound();
                string text = order != null ? "Diagnostic order " + orderId + ": " + Json.S(order, "Description")
                    : "Visit chart " + Json.S(v, "PatientVisitIdEncrypted") + ": " + Json.S(v, "VisitReason") + " - " + Json.S(v["Discharge"], "Diagnosis");
                return Microsoft.AspNetCore.Http.Results.Bytes(Convert.FromBase64String(Pdf(text)), "application/pdf");
            }
        }
    }
}
