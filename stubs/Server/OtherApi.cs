// Stand-in for the backend's billing (with a payment stand-in), pharmacy, lookup, provider, location, event-log and registration services.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Server
{
    public partial class Api
    {
        JsonArray PaymentOptions(JsonObject user) => user["PaymentOptions"] as JsonArray ?? (JsonArray)(user["PaymentOptions"] = new JsonArray());

        // A card as the app sends it: number, expiry in the future, CVV; the stored copy keeps only the last four digits.
        JsonObject Card(JsonObject c, long id)
        {
            string number = new string((Json.S(c, "CardNumber") ?? "").Where(char.IsDigit).ToArray());
            if (number.Length < 13 || number.Length > 19) throw new ApiError("billing_invalidcard", "Please enter a valid card number.");
            int month = (int)(Json.L(c, "ExpirationDateMonth") ?? Json.L(c, "ExpirationMonth") ?? 0), year = (int)(Json.L(c, "ExpirationDateYear") ?? Json.L(c, "ExpirationYear") ?? 0);
            if (year < 100) year += 2000;
            if (month < 1 || month > 12 || new DateTime(year, month, 1).AddMonths(1) <= DateTime.Today) throw new ApiError("billing_cardexpired", "The card's expiration date is not valid.");
            string last4 = number.Substring(number.Length - 4);
            return new JsonObject
            {
                ["UserPaymentOptionId"] = id, ["PaymentOptionTypeId"] = Brand(number),
                ["FirstName"] = Json.S(c, "FirstName") ?? Json.S(c, "NameOnCard"), ["FullName"] = Json.S(c, "FullName") ?? Json.S(c, "NameOnCard"),
                ["CardNumber"] = "************" + last4, ["CardNumberLastFour"] = last4, ["ExpirationDateMonth"] = month, ["ExpirationDateYear"] = year,
                ["PostalCode"] = Json.S(c, "PostalCode") ?? Json.S(c, "ZipCode"), ["IsDefault"] = Json.B(c, "IsDefault"), ["IsActive"] = true
            };
        }

        // The card's brand (the app's CreditCardProvider) from the number's leading digits; the app sends 1 (a card) for every card.
        static int Brand(string number) => number[0] == '4' ? 1 : Regex.IsMatch(number, "^(5[1-5]|222[1-9]|22[3-9]|2[3-6]|27[01]|2720)") ? 2
            : Regex.IsMatch(number, "^3[47]") ? 3 : Regex.IsMatch(number, "^(6011|65|64[4-9])") ? 4 : 6;

        // The payment stand-in: nothing is charged for a zero fee; otherwise declined unless a test set App.BillingPaid.
        void Charge(JsonObject v, decimal fee)
        {
            if (fee > 0 && !App.BillingPaid) throw new ApiError("billing_declined", "Your payment was declined. Please use another card.", 402);
            v["Paid"] = true;
            v["ReceiptText"] = "Zenratia Health receipt R-" + Json.S(v, "PatientVisitId") + ": " + Json.S(ServiceLine(v), "DisplayName") + ", " + fee.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + " on " + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".";
        }

        JsonArray PatientPharmacies(JsonObject patient) => Json.Array((patient["PharmacyIds"] as JsonArray).Select(id => _store.Find("Pharmacies", "PharmacyID", id.ToString())).Where(p => p != null));

        static bool MailOrder(JsonObject p) => (p["Types"] as JsonArray)?.Any(t => (string)t == "MailOrder") == true;

        static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180, dLon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 3959 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        static double Num(JsonObject o, string name) => double.Parse(Json.S(o, name) ?? "0", System.Globalization.CultureInfo.InvariantCulture);

        JsonObject User(string userName) => _store.Find("Users", "UserName", userName);

        void AddOthers()
        {
            // Billing
            On("Billing/GetPaymentOptions", true, r => new JsonObject { ["PaymentOptions"] = PaymentOptions(r.User).DeepClone() });
            On("Billing/AddPaymentOption", true, r =>
            {
                var list = PaymentOptions(r.User);
                var card = Card(r.O("PaymentOption") ?? new JsonObject(), _store.NextId());
                if (list.Count == 0) card["IsDefault"] = true;
                if (Json.B(card, "IsDefault")) foreach (var o in list.OfType<JsonObject>()) o["IsDefault"] = false;
                list.Add(card);
                return new JsonObject { ["PaymentOptions"] = PaymentOptions(r.User).DeepClone() };
            });
            On("Billing/UpdatePaymentOption", true, r =>
            {
                var option = r.O("PaymentOption") ?? new JsonObject();
                var list = PaymentOptions(r.User);
                var old = list.OfType<JsonObject>().FirstOrDefault(o => Json.L(o, "UserPaymentOptionId") == Json.L(option, "UserPaymentOptionId"))
                    ?? throw new ApiError("billing_optionnotfound", "That payment option was not found.", 404);
                bool delete = option["IsActive"] != null && !Json.B(option, "IsActive");  // the app removes a card by saving it inactive
                int i = list.IndexOf(old);
                list.RemoveAt(i);
                if (!delete)
                {
                    var updated = Json.S(option, "CardNumber")?.Contains('*') == false ? Card(option, Json.L(old, "UserPaymentOptionId").Value) : Json.Copy(option, "CVV2");
                    updated["CardNumber"] = Json.S(updated, "CardNumber") ?? Json.S(old, "CardNumber");
                    list.Insert(i, updated);
                }
                if (Json.B(option, "IsDefault")) foreach (var o in list.OfType<JsonObject>()) o["IsDefault"] = Json.L(o, "UserPaymentOptionId") == Json.L(option, "UserPaymentOptionId");
                return new JsonObject { ["PaymentOptions"] = list.DeepClone() };
            });
            On("Billing/ConfirmVisitRequest", true, r =>
            {
                var v = Visit(r);
                if (Status(v) > REQUEST_COMPLETE || Json.B(v, "Paid")) throw new ApiError("visit_alreadyconfirmed", "This visit request has already been submitted.");
                if (Json.S(v, "ServiceLineId") == null) throw new ApiError("visit_serviceline_required", "Please choose a service.");
                decimal fee = VisitFee(v);
                var q = r.O("Request") ?? new JsonObject();
                if (fee > 0)
                {
                    long? optionId = Json.L(q, "PaymentOptionId");
                    if (optionId != null && !PaymentOptions(r.User).OfType<JsonObject>().Any(o => Json.L(o, "UserPaymentOptionId") == optionId))
                        throw new ApiError("billing_optionnotfound", "That payment option was not found.", 404);
                    JsonObject card = optionId == null ? Card(q, _store.NextId()) : null;
                    Charge(v, fee);
                    if (card != null && Json.B(q, "SavePaymentOption")) PaymentOptions(r.User).Add(card);
                }
                else Charge(v, 0);
                SetStatus(v, REQUEST_COMPLETE);
                return null;
            });
            On("Billing/AuthorizeVisitPayment", true, r =>
            {
                var v = Visit(r);
                decimal fee = VisitFee(v);
                if (fee > 0 && !PaymentOptions(r.User).OfType<JsonObject>().Any(o => Json.L(o, "UserPaymentOptionId") == r.L("UserPaymentOptionId")))
                    throw new ApiError("billing_optionnotfound", "That payment option was not found.", 404);
                Charge(v, fee);
                var doctor = DoctorFor(v);
                if (Status(v) == REQUESTED) SetStatus(v, REQUEST_COMPLETE);
                if (r.B("EnterWaitingRoom")) { SetStatus(v, WAITING_ROOM); v["EnteredWaitingRoom"] = DateTime.UtcNow.ToString("o"); }
                return new JsonObject
                {
                    ["PaymentAuthorization"] = new JsonObject { ["Authorized"] = true, ["AuthorizationCode"] = "AUTH-" + Json.S(v, "PatientVisitId"), ["Amount"] = fee },
                    ["Doctor"] = doctor == null ? null : DoctorView(doctor), ["VideoProvider"] = VideoSession(v)
                };
            });

            // Pharmacies
            On("Pharmacy/GetPatientPharmacies", true, r => new JsonObject { ["Pharmacies"] = PatientPharmacies(Patient(r)) });
            On("Pharmacy/AssociatePatientToPharmacy", true, r =>
            {
                var p = Patient(r);
                var pharmacy = r.Need("Pharmacies", "NcpdpID", Json.S(r.O("Pharmacy"), "NcpdpID"), "Pharmacy");
                var ids = p["PharmacyIds"] as JsonArray;
                if (!ids.Any(i => i.ToString() == Json.S(pharmacy, "PharmacyID"))) ids.Add(Json.L(pharmacy, "PharmacyID"));
                return new JsonObject { ["Pharmacies"] = PatientPharmacies(p) };
            });
            On("Pharmacy/DeletePatientPharmacy", true, r =>
            {
                var p = Patient(r);
                var ids = p["PharmacyIds"] as JsonArray;
                var id = ids.FirstOrDefault(i => i.ToString() == r.S("PharmacyId")) ?? throw new ApiError("pharm_notfound", "That pharmacy is not saved for this patient.", 404);
                ids.Remove(id);
                return new JsonObject { ["Pharmacies"] = PatientPharmacies(p) };
            });
            On("Pharmacy/Search", true, r =>
            {
                var args = r.A("SearchParams").Select(a => a?.ToString()?.Trim() ?? "").ToList();
                double radius = double.TryParse(r.S("Radius"), out var rad) ? rad : 25;
                var all = _store.Arr("Pharmacies").OfType<JsonObject>();
                JsonObject[] found;
                switch (r.S("SearchType"))
                {
                    case "ZipCode":
                        if (args.Count < 1 || args[0].Length != 5) throw new ApiError("validation_pharmacy_search_zip", "Please enter a 5-digit zip code.");
                        var centre = all.FirstOrDefault(p => Json.S(p, "PostalCode") == args[0]);
                        found = all.Where(p => Json.S(p, "PostalCode") == args[0] || centre != null && Distance(Num(centre, "Latitude"), Num(centre, "Longitude"), Num(p, "Latitude"), Num(p, "Longitude")) <= radius).ToArray();
                        break;
                    case "CityState":
                        // The app sends state then city; the state may be an abbreviation or a name.
                        var st = args.Select(a => _store.Find("States", "Abbreviation", a) ?? _store.Find("States", "Name", a)).FirstOrDefault(x => x != null);
                        string city = args.FirstOrDefault(a => a != "" && _store.Find("States", "Abbreviation", a) == null && _store.Find("States", "Name", a) == null);
                        if (st == null || city == null) throw new ApiError("validation_pharmacy_search_all_fields_empty", "Please enter a city and state.");
                        var inCity = all.Where(p => string.Equals(Json.S(p, "City"), city, StringComparison.OrdinalIgnoreCase) && Json.S(p, "State") == Json.S(st, "Abbreviation")).ToList();
                        found = all.Where(p => inCity.Contains(p) || inCity.Any(c => Distance(Num(c, "Latitude"), Num(c, "Longitude"), Num(p, "Latitude"), Num(p, "Longitude")) <= radius)).ToArray();
                        break;
                    case "Location":
                        if (args.Count < 2 || !double.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat)
                            || !double.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon))
                            throw new ApiError("validation_pharmacy_search_location", "Your location is not available.");
                        found = all.Where(p => Distance(lat, lon, Num(p, "Latitude"), Num(p, "Longitude")) <= radius).ToArray();
                        break;
                    default: throw new ApiError("validation_pharmacy_search_type", "Please choose how to search.");
                }
                bool mail = r.S("FilterType") == "MailOrder";
                found = found.Concat(mail ? all.Where(MailOrder) : Enumerable.Empty<JsonObject>()).Distinct().Where(p => MailOrder(p) == mail).ToArray();
                return new JsonObject { ["Pharmacies"] = Json.Array(found) };
            });

            // Lookups
            On("Lookup/MedicationSearch", true, r =>
            {
                string text = r.S("SearchString")?.Trim() ?? "";
                if (text.Length < 2) throw new ApiError("validation_medication_search_short", "Please enter at least two letters.");
                return new JsonObject { ["Medications"] = Json.Array(_store.Arr("Medications").OfType<JsonObject>().Where(m => Json.S(m, "Description").Contains(text, StringComparison.OrdinalIgnoreCase))) };
            });
            On("Provider/GetMedicalSpecialties", true, r => new JsonObject { ["MedicalSpecialties"] = _store.Arr("MedicalSpecialties").DeepClone() });
            On("Provider/GetOnDemandProviders", true, r =>
            {
                var state = _store.Find("States", "Abbreviation", r.S("State")) ?? _store.Find("States", "Id", r.S("State")) ?? _store.Find("States", "Name", r.S("State"));
                var line = _store.Find("ServiceLines", "Id", r.S("ServiceLine")) ?? _store.Find("ServiceLines", "DisplayName", r.S("ServiceLine"));
                string abbr = Json.S(state, "Abbreviation");
                var docs = _store.Arr("Doctors").OfType<JsonObject>().Where(d => Json.B(d, "Available") && (abbr == null || (d["LicensedStates"] as JsonArray).Any(s => (string)s == abbr))
                    && Treats(d, line));
                return new JsonObject { ["Providers"] = Json.Array(docs.Select(ProviderView)) };
            });
            On("Provider/SearchPrimaryCarePhysicians", true, r =>
            {
                string text = r.S("SearchText")?.Trim() ?? "", zip = r.S("ZipCode")?.Trim() ?? "";
                if (text.Length < 2 && zip.Length != 5) throw new ApiError("validation_pcp_search_empty", "Enter a name or a 5-digit zip code.");
                var found = _store.Arr("Physicians").OfType<JsonObject>().Where(d => (text == "" || (Json.S(d, "FirstName") + " " + Json.S(d, "LastName") + " " + Json.S(d, "PracticeName")).Contains(text, StringComparison.OrdinalIgnoreCase))
                    && (zip == "" || Json.S(d, "ZipCode") == zip));
                return new JsonObject { ["Physicians"] = Json.Array(found) };
            });
            On("Location/GetGeoCode", false, r =>
            {
                var match = _store.Arr("Pharmacies").OfType<JsonObject>().FirstOrDefault(p => string.Equals(Json.S(p, "Address1"), r.S("Address"), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Json.S(p, "City"), r.S("City"), StringComparison.OrdinalIgnoreCase)) ?? throw new ApiError("location_notfound", "That address could not be found.", 404);
                return new JsonObject { ["GeoLocation"] = new JsonObject { ["Latitude"] = Num(match, "Latitude"), ["Longitude"] = Num(match, "Longitude") } };
            });

            // Event log (video session events and generic app events).
            JsonObject Log(Req r, string kind)
            {
                if (kind != "generic" && r.S("VisitIdEncrypted") != null) r.Need("Visits", "PatientVisitIdEncrypted", r.S("VisitIdEncrypted"), "Visit");
                var e = Json.Copy(r.Body);
                e["Kind"] = kind;
                e["User"] = Json.S(r.User, "UserName");
                e["At"] = DateTime.UtcNow.ToString("o");
                _store.Add("EventLog", e);
                return null;
            }
            On("Event/LogVideoEvents", true, r => Log(r, "video"));
            On("Event/LogVideoSession", true, r => Log(r, "session"));
            On("Event/LogGenericEvent", true, r =>
            {
                if (!new[] { "trace", "info", "warn", "error", "fatal" }.Contains(r.S("Severity"))) throw new ApiError("event_severity", "Unknown severity.");
                return Log(r, "generic");
            });
            bool Guest(Req r) => _store.Arr("Visits").OfType<JsonObject>().Any(v => Participants(v).OfType<JsonObject>().Any(p => Json.S(p, "Token") == r.S("ParticipantToken")));
            On("UnsecureEvent/LogVideoEvents", false, r => Guest(r) ? Log(r, "video") : throw new ApiError("participant_invalidtoken", "Not a guest of any visit.", 401));
            On("UnsecureEvent/LogVideoSession", false, r => Guest(r) ? Log(r, "session") : throw new ApiError("participant_invalidtoken", "Not a guest of any visit.", 401));

            // Registration (no account yet).
            On("Registration/StartCreateAccount", false, r => new JsonObject
            {
                ["PasswordRequirements"] = _store.Arr("PasswordRequirements").DeepClone(),
                ["SecurityQuestions"] = Json.Array(_store.Arr("SecurityQuestions").OfType<JsonObject>().Select(q => new JsonObject { ["Id"] = Json.S(q, "QuestionId"), ["Text"] = Json.S(q, "Question") })),
                ["Settings"] = _store.Obj("CreateAccountSettings").DeepClone()
            });
            On("Registration/ValidateUserName", false, r =>
            {
                string name = r.S("UserName")?.Trim();
                if (string.IsNullOrEmpty(name) || name.Length < 4) throw new ApiError("validation_username_short", "A user name needs at least 4 characters.");
                return new JsonObject { ["validation"] = new JsonObject { ["IsAvailable"] = User(name) == null } };
            });
            On("Registration/CheckEmailAdressExists", false, r =>
            {
                string email = r.S("Email");
                bool exists = _store.Find("Users", "Email", email) != null
                    || _store.Arr("Patients").OfType<JsonObject>().Any(p => Json.S(p, "PatientIdEncrypted") != r.S("PatientIdEncrypted") && string.Equals(Json.S(p["Contact"], "EmailAddress"), email, StringComparison.OrdinalIgnoreCase));
                return new JsonObject { ["EmailExists"] = exists };
            });
            On("Registration/GetPatientRelationships", false, r => new JsonObject { ["RelationshipTypes"] = _store.Arr("Relationships").DeepClone() });
            On("Registration/StartRegistration", false, r => new JsonObject
            {
                ["RegistrationStart"] = new JsonObject
                {
                    ["RegistrationLabel"] = "Registration code", ["RegistrationCodePrompt"] = "Registration code", ["RegistrationCompanyPrompt"] = "Employer or insurance",
                    ["RegistrationFamilyMemberPrompt"] = "Family member of a member", ["RegistrationOtherPrompt"] = "Other", ["RegistrationSubscriberIdPrompt"] = "Member ID",
                    ["IsListedRegistrationSupported"] = true, ["IsUnlistedDependentRegistrationSupported"] = true, ["IsUnlistedRegistrationSupported"] = true,
                    ["IsUnlistedDefaultRegistrationSupported"] = false, ["RegistrationCode"] = null,
                    ["Accounts"] = Json.Array(_store.Arr("EmployerAccounts").OfType<JsonObject>().Select(a => new JsonObject { ["AccountId"] = Json.S(a, "Id"), ["DisplayName"] = Json.S(a, "Name"), ["SubscriberIdRequired"] = Json.B(a, "IsSubscriberIdRequired") })),
                    ["RelationshipTypes"] = _store.Arr("Relationships").DeepClone()
                }
            });
            On("Registration/CheckEligibility", false, r =>
            {
                if (string.IsNullOrWhiteSpace(r.S("FirstName")) || string.IsNullOrWhiteSpace(r.S("LastName"))) throw new ApiError("validation_name_empty", "First and last name are required.");
                var account = _store.Find("EmployerAccounts", "Id", r.S("EmployerAccountId"));
                var code = _store.Find("ServiceCodes", "Code", r.S("RegistrationCode"));
                if (account == null && code == null) throw new ApiError("elig_notfound", "We could not find your coverage. Check your employer or registration code.");
                if (account != null && Json.B(account, "IsSubscriberIdRequired") && string.IsNullOrWhiteSpace(r.S("SubscriberId")))
                    throw new ApiError("elig_invalidsubscriberid", "Please enter your member ID.");
                // Remembered so that AddUser can create the patient with the date of birth checked here.
                _store.Add("EligibilityChecks", Json.Copy(r.Body));
                return new JsonObject { ["NewUserEligibility"] = new JsonObject
                {
                    ["EligibilityInformation"] = new JsonObject
                    {
                        ["EmployerAccountId"] = r.S("EmployerAccountId"), ["FirstName"] = r.S("FirstName"), ["LastName"] = r.S("LastName"),
                        ["SubscriberId"] = r.S("SubscriberId"), ["RegistrationCode"] = r.S("RegistrationCode")
                    },
                    ["HipaaUrl"] = Json.S(_store.State, "HipaaUrl"), ["TermsAndConditionsUrl"] = Json.S(_store.State, "TermsAndConditionsUrl")
                } };
            });
            JsonObject NewUser(string userName, string password, string email, string first, string last, string dob, JsonArray questions, JsonObject known = null)
            {
                userName = userName?.Trim();
                if (string.IsNullOrEmpty(userName) || userName.Length < 4) throw new ApiError("validation_username_short", "A user name needs at least 4 characters.");
                if (User(userName) != null) throw new ApiError("registration_usernameexists", "That user name is already taken.");
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
                // An e-mail may be shared: the app warns (CheckEmailAdressExists) and lets the user go on.
                var user = _store.Add("Users", new JsonObject
                {
                    ["UserName"] = userName, ["Email"] = email, ["UserIdEncrypted"] = "U" + _store.NextId(), ["UserFirstName"] = first, ["UserLastName"] = last,
                    ["PatientIds"] = new JsonArray(), ["SecurityQuestions"] = questions ?? new JsonArray(), ["PaymentOptions"] = new JsonArray(),
                    ["PatientSettings"] = new JsonObject { ["IsCustomPatientDemographicsEnabled"] = true }, ["LoginSettings"] = _store.Arr("Users")[0]?["LoginSettings"]?.DeepClone()
                });
                try { SetPassword(user, password); } catch { _store.Remove("Users", user); throw; }
                var p = known ?? NewPatient(user, first, last, dob, null, 1);
                if (known != null) (user["PatientIds"] as JsonArray).Add(Json.S(known, "PatientIdEncrypted"));
                user["PatientIdEncrypted"] = Json.S(p, "PatientIdEncrypted");
                var c = p["Contact"] as JsonObject;
                c["EmailAddress"] = email;
                return user;
            }
            On("Registration/AddUser", false, r =>
            {
                var e = r.O("NewUserEligibility") ?? throw new ApiError("elig_notfound", "Please check your eligibility first.");
                var info = e["EligibilityInformation"] as JsonObject ?? new JsonObject();
                var check = _store.Arr("EligibilityChecks").OfType<JsonObject>().LastOrDefault(c => Json.S(c, "FirstName") == Json.S(info, "FirstName") && Json.S(c, "LastName") == Json.S(info, "LastName"))
                    ?? throw new ApiError("elig_notfound", "Please check your eligibility first.");
                // A patient on file with no account (one a visit was scheduled for) who matches the checked person becomes the account's own.
                bool born = DateTime.TryParse(Json.S(check, "DateOfBirth"), out var dob);
                var known = _store.Arr("Patients").OfType<JsonObject>().FirstOrDefault(p => born && !Owned(Json.S(p, "PatientIdEncrypted")) && Json.S(p, "FirstName") == Json.S(check, "FirstName")
                    && Json.S(p, "LastName") == Json.S(check, "LastName") && DateTime.TryParse(Json.S(p, "DateOfBirth"), out var b) && b.Date == dob.Date);
                NewUser(Json.S(e, "UserName"), Json.S(e, "Password"), Json.S(e, "EmailAddress"), Json.S(info, "FirstName"), Json.S(info, "LastName"), Json.S(check, "DateOfBirth"), null, known);
                return null;
            });
            On("Registration/CreateAccount", false, r =>
            {
                var questions = new JsonArray();
                foreach (var q in r.A("SecurityQuestionAnswers").OfType<JsonObject>())
                {
                    long? id = Json.L(q, "QuestionId") ?? Json.L(q, "Id") ?? Json.L(q, "SecurityQuestionId");
                    if (_store.Find("SecurityQuestions", "QuestionId", id?.ToString()) == null) throw new ApiError("validation_securityquestion", "Unknown security question.");
                    string answer = Json.S(q, "Answer") ?? Json.S(q, "QuestionAnswer");
                    if (string.IsNullOrWhiteSpace(answer)) throw new ApiError("validation_security_answer_empty", "Please answer every security question.");
                    questions.Add(new JsonObject { ["UserSecurityQuestionId"] = _store.NextId(), ["QuestionId"] = id, ["QuestionAnswer"] = answer });
                }
                if (questions.Count < 2) throw new ApiError("validation_securityquestions_count", "Please choose at least two security questions.");
                var invite = r.S("InviteToken") != null ? r.Need("Invites", "Token", r.S("InviteToken"), "Invitation") : null;
                var visit = r.S("ScheduledVisitToken") != null ? r.Need("Visits", "PatientVisitIdEncrypted", r.S("ScheduledVisitId"), "Visit") : null;
                if (visit != null && Json.S(visit, "Token") != r.S("ScheduledVisitToken")) throw new ApiError("visit_invalidtoken", "This visit link is not valid.");
                // An invitation or a scheduled visit names the person: the account takes over that patient and its details.
                var known = invite ?? visit;
                var patient = known == null ? null : r.Need("Patients", "PatientIdEncrypted", Json.S(known, "PatientIdEncrypted"), "Patient");
                string email = string.IsNullOrWhiteSpace(r.S("EmailAddress")) ? Json.S(invite, "Email") ?? Json.S(patient?["Contact"], "EmailAddress") : r.S("EmailAddress");
                var user = patient == null
                    ? NewUser(r.S("UserName"), r.S("Password"), email, r.S("FirstName"), r.S("LastName"), r.S("DateOfBirth"), questions)
                    : NewUser(r.S("UserName"), r.S("Password"), email, Json.S(patient, "FirstName"), Json.S(patient, "LastName"), null, questions, patient);
                if (invite != null) _store.Remove("Invites", invite);
                return new JsonObject { ["UserName"] = Json.S(user, "UserName") };
            });
        }
    }
}
