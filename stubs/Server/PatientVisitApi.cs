// Stand-in for the backend's visit services (requesting a visit, waiting room, participants, history, discharge).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
    public partial class Api
    {
        static readonly string[] VisitPrivate = { "Discharge", "DischargeReleaseNote", "ReferenceMaterials", "VisitTracking", "Receipt", "Images", "Participants", "Token", "Request", "Payment" };

        IEnumerable<JsonObject> VisitsOf(JsonObject user)
        {
            var ids = UserPatients(user).Select(p => Json.S(p, "PatientIdEncrypted")).ToList();
            return _store.Arr("Visits").OfType<JsonObject>().Where(v => ids.Contains(Json.S(v, "PatientIdEncrypted"))).Select(v => Json.Copy(v, VisitPrivate));
        }

        static bool IsActiveVisit(JsonObject v) => Json.B(v, "CanReconnectPatient") || Json.B(v, "IsFutureVisit");

        JsonObject VisitOf(Req r, string visitIdEncrypted)
        {
            var v = _store.Find("Visits", "PatientVisitIdEncrypted", visitIdEncrypted) ?? throw new ApiError("visit_notfound", "That visit was not found.", 404);
            if (r.User != null) PatientOf(r, Json.S(v, "PatientIdEncrypted"));
            return v;
        }

        JsonObject Visit(Req r) => VisitOf(r, r.S("VisitIdEncrypted"));

        // Status drives the flags the app reads.
        internal static void SetStatus(JsonObject v, string status)
        {
            v["Status"] = status;
            v["IsInWaitingRoom"] = status == "WaitingRoom";
            v["IsVisitActive"] = status == "WaitingRoom" || status == "InProgress";
            v["CanReconnectPatient"] = status == "WaitingRoom" || status == "InProgress";
            v["IsDischargeComplete"] = status == "Completed";
            v["IsRequestComplete"] = status != "Requested";
            v["IsFutureVisit"] = Json.B(v, "IsScheduled") && (status == "Scheduled" || status == "Confirmed");
        }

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
            return Json.Array(_store.Arr("ServiceLines").OfType<JsonObject>().Where(sl => Json.B(sl, "Available") && (sl["States"] as JsonArray).Any(s => (string)s == abbr)));
        }

        JsonObject DoctorFor(JsonObject v)
        {
            string abbr = Json.S(_store.Find("States", "Id", Json.S(v, "StateId")), "Abbreviation");
            var chosen = _store.Find("Doctors", "ProviderIdEncrypted", Json.S(v, "ProviderIdEncrypted"));
            return chosen ?? _store.Arr("Doctors").OfType<JsonObject>().Where(d => abbr == null || (d["LicensedStates"] as JsonArray).Any(s => (string)s == abbr))
                .OrderByDescending(d => Json.B(d, "OnCall")).FirstOrDefault();
        }

        JsonObject VideoSession(JsonObject v) => new JsonObject
        {
            ["Name"] = "DorvinixVideo", ["SessionId"] = "session-" + Json.S(v, "PatientVisitIdEncrypted"), ["ApiKey"] = "stand-in",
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
                ["ParticipantName"] = Json.S(patient, "DisplayName"), ["VisitParticipantTypeId"] = 1, ["ParticipantStatus"] = "Patient"
            });
            foreach (var p in Participants(v).OfType<JsonObject>()) all.Add(Json.Copy(p, "Token"));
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
            return new JsonObject { ["Participant"] = Json.Copy(p, "Token") };
        }

        JsonObject ScheduledWindow(JsonObject v)
        {
            if (!Json.B(v, "IsScheduled")) throw new ApiError("visit_notscheduled", "This is not a scheduled visit.");
            var start = DateTime.Parse(Json.S(v, "VisitDate")).ToUniversalTime();
            if (Json.S(v, "Status") == "Cancelled") return Reason("cancelled", "Visit cancelled", "This visit has been cancelled.");
            if (DateTime.UtcNow < start.AddMinutes(-15)) return Reason("too_early", "Too early", "You can connect 15 minutes before your visit starts.");
            if (DateTime.UtcNow > start.AddHours(1)) return Reason("too_late", "Visit time has passed", "This visit's time has passed. Please reschedule.");
            return Reason("valid", null, null);
        }

        static JsonObject Reason(string code, string title, string message) => new JsonObject { ["ReasonCode"] = code, ["Title"] = title, ["Message"] = message };

        void AddPatientVisit()
        {
            On("PatientVisit/GetVisits", true, r => new JsonObject { ["PatientVisits"] = Json.Array(VisitsOf(r.User)) });
            On("PatientVisit/GetActiveVisits", true, r => new JsonObject { ["PatientVisits"] = Json.Array(VisitsOf(r.User).Where(IsActiveVisit)) });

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
                if (VisitsOf(r.User).Any(x => Json.S(x, "PatientIdEncrypted") == Json.S(patient, "PatientIdEncrypted") && Json.B(x, "IsVisitActive")))
                    throw new ApiError("visit_alreadyactive", "This patient already has a visit in progress.");
                long id = _store.NextId();
                var v = _store.Add("Visits", new JsonObject
                {
                    ["PatientVisitIdEncrypted"] = "V" + id, ["PatientVisitId"] = id, ["PatientIdEncrypted"] = Json.S(patient, "PatientIdEncrypted"),
                    ["PatientFullName"] = Json.S(patient, "DisplayName"), ["VisitDate"] = DateTime.UtcNow.ToString("o"), ["VisitType"] = r.S("VisitType") ?? "ondemand",
                    ["StateId"] = Json.L(state, "Id"), ["CommunicationMethod"] = "video", ["IsScheduled"] = false
                });
                SetStatus(v, "Requested");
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
                foreach (var (from, to) in new[] { ("Reason", "Reason"), ("PhoneNumber", "VisitPhoneNumber"), ("PharmacyId", "PharmacyId"), ("CommunicationMethod", "CommunicationMethod"), ("LastDoctorVisitDate", "LastDoctorVisitDate") })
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
                if (Json.B(v, "IsScheduled")) { q["ScheduledStart"] = Json.S(v, "VisitDate"); q["ScheduledEnd"] = DateTime.Parse(Json.S(v, "VisitDate")).ToUniversalTime().AddMinutes(30).ToString("o"); }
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
                    ["PatientFullName"] = Json.S(patient, "DisplayName"), ["VisitDate"] = DateTime.UtcNow.ToString("o"), ["VisitType"] = "ondemand",
                    ["StateId"] = r.L("StateId"), ["Reason"] = r.S("VisitReason"), ["VisitPhoneNumber"] = r.S("PhoneNumber"),
                    ["CommunicationMethod"] = r.S("CommunicationMethod") ?? "video", ["ProviderIdEncrypted"] = r.S("DoctorIdEncrypted"), ["IsScheduled"] = false
                });
                SetStatus(v, "Requested");
                VisitFee(v);
                return new JsonObject { ["PatientVisit"] = Json.Copy(v, VisitPrivate), ["VideoProvider"] = VideoSession(v), ["Doctor"] = DoctorFor(v)?.DeepClone() };
            });

            // Field updates on a visit being requested.
            void Field(string method, string field, Func<Req, JsonNode> value, Action<Req, JsonObject> check = null) => On("PatientVisit/" + method, true, r =>
            {
                var v = Visit(r);
                if (Json.S(v, "Status") == "Completed" || Json.S(v, "Status") == "Cancelled") throw new ApiError("visit_closed", "This visit can no longer be changed.");
                check?.Invoke(r, v);
                v[field] = value(r)?.DeepClone();
                return null;
            });
            Field("UpdateReason", "Reason", r => r.Body["Reason"], (r, v) => { if (string.IsNullOrWhiteSpace(r.S("Reason"))) throw new ApiError("validation_reason_empty", "Please tell us the reason for your visit."); });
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
                if (r.L("Height") is long h && h > 0) (p["Contact"] as JsonObject)["Height"] = h;
                if (r.L("Weight") is long w && w > 0) (p["Contact"] as JsonObject)["Weight"] = w;
            });

            On("PatientVisit/EnterWaitingRoom", true, r =>
            {
                var v = Visit(r);
                string status = Json.S(v, "Status");
                if (status == "Completed" || status == "Cancelled") throw new ApiError("Visit_NoLongerHasAccess", "This visit is no longer available.");
                if (!Json.B(v, "IsScheduled") && !Json.B(v, "Paid") && VisitFee(v) > 0) throw new ApiError("billing_required", "Payment is required before you enter the waiting room.", 402);
                if (Json.B(v, "IsScheduled") && ScheduledWindow(v)["ReasonCode"].ToString() != "valid") throw new ApiError("visit_notopen", "This visit is not open yet.");
                var doctor = DoctorFor(v);
                v["DoctorIdEncrypted"] = Json.S(doctor, "DoctorIdEncrypted");
                if (status != "InProgress") SetStatus(v, "WaitingRoom");
                v["EnteredWaitingRoom"] = DateTime.UtcNow.ToString("o");
                return new JsonObject
                {
                    ["Doctor"] = doctor?.DeepClone(), ["VideoProvider"] = VideoSession(v),
                    ["PatientExamClientProviderOnDemandVisitMessage"] = "A provider will be with you shortly.",
                    ["PatientExamDorvoraProviderOnDemandVisitMessage"] = "You are in the waiting room."
                };
            });
            On("PatientVisit/ParticipantEnterExamRoom", false, r =>
            {
                var v = r.Need("Visits", "PatientVisitIdEncrypted", r.S("VisitIdEncrypted"), "Visit");
                var p = Participant(v, r.S("ParticipantIdEncrypted"));
                if (!Json.B(v, "IsVisitActive")) throw new ApiError("Visit_NoLongerHasAccess", "This visit is not in progress.");
                p["ParticipantStatus"] = "InExamRoom";
                return new JsonObject { ["Doctor"] = DoctorFor(v)?.DeepClone(), ["VideoProvider"] = VideoSession(v) };
            });
            On("PatientVisit/VideoStarted", true, r => { var v = Visit(r); if (!Json.B(v, "IsVisitActive")) throw new ApiError("visit_notactive", "This visit is not in progress."); SetStatus(v, "InProgress"); return null; });
            On("PatientVisit/CancelVisit", true, r =>
            {
                var v = Visit(r);
                if (Json.S(v, "Status") == "Completed" || Json.S(v, "Status") == "InProgress") throw new ApiError("visit_cannotcancel", "This visit can no longer be cancelled.");
                SetStatus(v, "Cancelled");
                return null;
            });
            On("PatientVisit/ConfirmVisit", true, r =>
            {
                var v = Visit(r);
                if (!Json.B(v, "IsScheduled") || Json.S(v, "Status") == "Cancelled") throw new ApiError("visit_cannotconfirm", "This visit can't be confirmed.");
                v["IsConfirmed"] = true;
                SetStatus(v, "Confirmed");
                return null;
            });
            On("PatientVisit/RescheduleVisit", true, r =>
            {
                var v = Visit(r);
                if (!Json.B(v, "IsScheduled")) throw new ApiError("visit_notscheduled", "This is not a scheduled visit.");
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
            On("PatientVisit/SurveyIssued", true, r => { var v = Visit(r); v["SurveyIssued"] = true; return null; });
            On("PatientVisit/RequestMedicalReleaseForm", true, r =>
            {
                var v = Visit(r);
                if (string.IsNullOrWhiteSpace(r.S("Email")) || !r.S("Email").Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
                _store.Add("Outbox", new JsonObject { ["To"] = r.S("Email"), ["Subject"] = "Medical release form", ["Visit"] = Json.S(v, "PatientVisitIdEncrypted") });
                return null;
            });

            On("PatientVisit/GetAverageWaitTime", true, r =>
            {
                var waiting = _store.Arr("Visits").OfType<JsonObject>().Where(x => Json.S(x, "Status") == "WaitingRoom").OrderBy(x => Json.S(x, "EnteredWaitingRoom")).ToList();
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
                return new JsonObject { ["DoctorOnCall"] = doc.DeepClone() };
            });
            On("PatientVisit/GetWaitingRoomAdvertisements", true, r => { Visit(r); return Json.Copy(_store.Obj("Advertisements")); });

            // Guests invited to a visit.
            On("PatientVisit/GetVisitParticipants", true, r => AllParticipants(Visit(r)));
            On("PatientVisit/InviteVisitParticipant", true, r =>
            {
                var v = Visit(r);
                if (Participants(v).Count >= 3) throw new ApiError("participant_limit", "A visit can have at most three guests.");
                var p = new JsonObject { ["ParticipantIdEncrypted"] = "G" + _store.NextId(), ["VisitIdEncrypted"] = Json.S(v, "PatientVisitIdEncrypted"),
                    ["VisitParticipantTypeId"] = 2, ["IsInvitedFamilyMember"] = true, ["ParticipantStatus"] = "Invited", ["Token"] = _store.NewToken() };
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
                    if (Json.S(v, "Status") == "Completed" || Json.S(v, "Status") == "Cancelled") throw new ApiError("participant_visitclosed", "This visit has ended.");
                    var all = AllParticipants(v);
                    all["Participant"] = Json.Copy(p, "Token");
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
                bool exists = _store.Arr("Users").OfType<JsonObject>().Any(u => (u["PatientIds"] as JsonArray).Any(i => (string)i == Json.S(v, "PatientIdEncrypted")));
                return new JsonObject { ["UserExists"] = exists, ["HasRequestingPersonId"] = Json.S(v, "RequestingPersonId") != null };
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
                if (Json.S(v, "Status") != "Completed") throw new ApiError("visit_notdischarged", "This visit has no discharge yet.");
                return new JsonObject
                {
                    ["Discharge"] = v["Discharge"]?.DeepClone(), ["DischargeReleaseNote"] = v["DischargeReleaseNote"]?.DeepClone(),
                    ["Pharmacy"] = _store.Find("Pharmacies", "PharmacyID", Json.S(v, "PharmacyId"))?.DeepClone(),
                    ["ReferenceMaterials"] = v["ReferenceMaterials"]?.DeepClone(), ["VisitTracking"] = v["VisitTracking"]?.DeepClone()
                };
            });
            On("PatientVisit/GetReceipt", true, r =>
            {
                var v = Visit(r);
                return new JsonObject { ["Receipt"] = (v["Receipt"] ?? throw new ApiError("visit_noreceipt", "There is no receipt for this visit.", 404)).DeepClone() };
            });

            // Photos attached to a visit.
            JsonObject Images(JsonObject v) => new JsonObject
            {
                ["Uri"] = "api/PatientVisit/Image/" + Json.S(v, "PatientVisitIdEncrypted") + "/",
                ["PatientVisitImages"] = Json.Array((v["Images"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => Json.Copy(i, "Data")))
            };
            On("PatientVisit/ImageList", true, r => Images(Visit(r)));
            On("PatientVisit/AddImage", true, r =>
            {
                var v = Visit(r);
                if (string.IsNullOrEmpty(r.S("Image"))) throw new ApiError("validation_image_empty", "No picture was sent.");
                var images = v["Images"] as JsonArray ?? (JsonArray)(v["Images"] = new JsonArray());
                images.Add(new JsonObject { ["FileName"] = r.S("FileName"), ["Name"] = r.S("FileName"), ["Data"] = r.S("Image") });
                return Images(v);
            });
            On("PatientVisit/RemoveImage", true, r =>
            {
                var v = Visit(r);
                var images = v["Images"] as JsonArray ?? new JsonArray();
                string name = r.S("FileName") ?? "";
                var img = images.OfType<JsonObject>().FirstOrDefault(i => name.EndsWith(Json.S(i, "FileName"))) ?? throw new ApiError("image_notfound", "That picture was not found.", 404);
                images.Remove(img);
                return Images(v);
            });
        }

        public Microsoft.AspNetCore.Http.IResult ChartPdf(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            lock (_store)
            {
                var v = _store.Find("Visits", "PatientVisitIdEncrypted", ctx.Request.Query["visitId"]);
                if (v == null || Json.S(v, "Status") != "Completed") return Microsoft.AspNetCore.Http.Results.NotFound();
                string text = "%PDF-1.4\n% Visit chart " + Json.S(v, "PatientVisitIdEncrypted") + ": " + Json.S(v, "Reason") + " - " + Json.S(v["Discharge"], "Diagnosis") + "\n%%EOF\n";
                return Microsoft.AspNetCore.Http.Results.Bytes(System.Text.Encoding.ASCII.GetBytes(text), "application/pdf");
            }
        }
    }
}
