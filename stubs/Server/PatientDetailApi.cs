// Stand-in for the backend's patient-detail services (profile, dependents, insurance, PCP, medical information).
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
    public partial class Api
    {
        JsonObject Patient(Req r) => PatientOf(r, r.S("PatientIdEncrypted"));

        JsonArray Dependents(JsonObject user) => PatientsOf(user);

        JsonObject NewPatient(JsonObject user, string first, string last, string dob, string gender, long? relationshipId)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last)) throw new ApiError("validation_name_empty", "First and last name are required.");
            if (!DateTime.TryParse(dob, out var date) || date > DateTime.Today) throw new ApiError("validation_dob_invalid", "Please enter a valid date of birth.");
            var rel = _store.Find("Relationships", "RelationshipTypeId", (relationshipId ?? 1).ToString()) ?? throw new ApiError("validation_relationship_invalid", "Please choose a relationship.");
            string id = "P" + _store.NextId();
            var p = _store.Add("Patients", new JsonObject
            {
                ["PatientIdEncrypted"] = id, ["FirstName"] = first, ["LastName"] = last,
                ["DateOfBirth"] = date.ToString("yyyy-MM-ddT00:00:00"), ["Gender"] = gender, ["Relationship"] = Json.S(rel, "RelationshipType"),
                ["RelationshipId"] = relationshipId ?? 1, ["IsPrimary"] = relationshipId == null || relationshipId == 1, ["IsAdultDependent"] = relationshipId > 1 && date <= DateTime.Today.AddYears(-18), ["HasAddress"] = false, ["MustUpdateProfile"] = true,
                ["Contact"] = new JsonObject { ["PatientIdEncrypted"] = id, ["FirstName"] = first, ["LastName"] = last, ["Gender"] = gender },
                ["HasPrimaryCarePhysician"] = false, ["Insurances"] = new JsonArray(), ["PharmacyIds"] = new JsonArray(),
                ["Medications"] = new JsonArray(), ["Allergies"] = new JsonArray(), ["MedicalConditions"] = new JsonArray(), ["SocialHistory"] = new JsonArray()
            });
            (user["PatientIds"] as JsonArray).Add(id);
            return p;
        }

        void Unlink(JsonObject user, string patientIdEncrypted)
        {
            var ids = user["PatientIds"] as JsonArray;
            var node = ids.FirstOrDefault(i => (string)i == patientIdEncrypted) ?? throw new ApiError("patient_notfound", "That patient is not on this account.", 404);
            ids.Remove(node);
            if (patientIdEncrypted == Json.S(user, "PatientIdEncrypted")) user["PatientIdEncrypted"] = null;  // the user's own patient leaves the account
        }

        JsonObject Insurance(JsonObject patient, string patientInsuranceId) =>
            (patient["Insurances"] as JsonArray).OfType<JsonObject>().FirstOrDefault(i => Json.S(i, "PatientInsuranceId") == patientInsuranceId)
            ?? throw new ApiError("insurance_notfound", "That insurance is not on file.", 404);

        // Fills an insurance record from the request; the payer must be known and the subscriber id given.
        JsonObject FillInsurance(Req r, JsonObject ins)
        {
            var payer = r.Need("InsurancePayers", "InsuranceId", r.S("InsuranceId"), "Insurance plan");
            if (!System.Text.RegularExpressions.Regex.IsMatch(r.S("SubscriberId") ?? "", "^[A-Za-z0-9-]{5,20}$")) throw new ApiError("elig_invalidsubscriberid", "The subscriber id does not match the payer's records: use the 5 to 20 letters and digits on your card.");
            ins["InsuranceId"] = r.S("InsuranceId");
            ins["InsuranceName"] = Json.S(payer, "InsuranceName");
            if (Json.B(payer, "RequiresAlternateInsuranceName") && string.IsNullOrWhiteSpace(r.S("AlternateInsuranceName"))) throw new ApiError("validation_insurance_name_empty", "Please enter the insurance name.");
            ins["AlternateInsuranceName"] = r.S("AlternateInsuranceName");
            foreach (var (from, to) in new[] { ("SubscriberId", "SubscriberId"), ("SubscriberFirstName", "SubscriberFirstName"), ("SubscriberLastName", "SubscriberLastName"),
                ("SubscriberDateOfBirth", "SubscriberDob"), ("SubscriberGroupNumber", "SubscriberGroupNumber"), ("RelationshipId", "RelationshipToSubscriberId") })
                ins[to] = r.Body[from]?.DeepClone();
            string url = r.BaseUrl + "api/PatientDetail/InsuranceCard/" + Json.S(ins, "PatientInsuranceId");
            if (r.B("IsInsuranceCardImageDeleted")) { ins.Remove("CardFront"); ins.Remove("CardBack"); ins.Remove("InsuranceCardImageFrontUrl"); ins.Remove("InsuranceCardImageBackUrl"); }
            if (r.S("InsuranceCardImageDataFront") != null) { ins["CardFront"] = r.S("InsuranceCardImageDataFront"); ins["InsuranceCardImageFrontUrl"] = url + "/front"; }
            if (r.S("InsuranceCardImageDataBack") != null) { ins["CardBack"] = r.S("InsuranceCardImageDataBack"); ins["InsuranceCardImageBackUrl"] = url + "/back"; }
            return ins;
        }

        // The stored card photo behind InsuranceCardImageFrontUrl / BackUrl.
        public Microsoft.AspNetCore.Http.IResult InsuranceCard(string patientInsuranceId, string side)
        {
            lock (_store)
            {
                var ins = _store.Arr("Patients").OfType<JsonObject>().SelectMany(p => (p["Insurances"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()).FirstOrDefault(i => Json.S(i, "PatientInsuranceId") == patientInsuranceId);
                var data = Json.S(ins, side == "front" ? "CardFront" : "CardBack");
                return data == null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Bytes(Convert.FromBase64String(data), "image/jpeg");
            }
        }

        // The stored profile photo behind ProfilePictureUrl.
        public Microsoft.AspNetCore.Http.IResult ProfilePicture(string patientIdEncrypted)
        {
            lock (_store)
            {
                var data = Json.S(_store.Find("Patients", "PatientIdEncrypted", patientIdEncrypted), "ProfilePicture");
                return data == null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Bytes(Convert.FromBase64String(data), "image/png");
            }
        }

        void AddPatientDetail()
        {
            On("PatientDetail/GetPatientSettings", true, r => new JsonObject { ["PatientSettings"] = r.User["PatientSettings"]?.DeepClone() ?? new JsonObject() });
            On("PatientDetail/GetEligibilityAccounts", true, r => new JsonObject { ["SubscriberIdPrompt"] = "Member ID",
                ["EligibilityAccount"] = Json.Array(_store.Arr("EmployerAccounts").OfType<JsonObject>().Select(a => Json.Pick(a, "Id", "Name", "HasRteClass"))) });
            On("PatientDetail/GetLanguages", true, r => new JsonObject { ["Languages"] = _store.Arr("Languages").DeepClone() });
            On("PatientDetail/GetPatientRelationships", true, r => new JsonObject { ["Relationships"] = RegistrationRelationships(false) });
            // Core services (consults, message centre): a sign-in token for the core SDK when the user has them.
            On("PatientDetail/VerifyCoreServices", true, r => new JsonObject { ["DorvoraCoreServices"] = new JsonObject
            {
                ["HasCoreServices"] = Json.B(r.User, "HasCoreServices"),
                ["EncryptedRSAString"] = Json.B(r.User, "HasCoreServices") ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("core|" + Json.S(r.User, "UserIdEncrypted") + "|" + _store.NewToken())) : null
            } });

            // Dependents
            On("PatientDetail/GetDependentInfo", true, r => new JsonObject { ["PlanInfo"] = _store.Obj("Plan").DeepClone(), ["Patients"] = Dependents(r.User) });
            On("PatientDetail/GetUnRegisteredDependents", true, r => new JsonObject
            {
                ["Patients"] = Json.Array(_store.Arr("UnregisteredDependents").OfType<JsonObject>().Where(p => Json.S(p, "UserName") == Json.S(r.User, "UserName")).Select(p => Json.Copy(p, PatientPrivate))),
                ["CareAuthorization"] = _store.Obj("CareAuthorization").DeepClone()
            });
            On("PatientDetail/AddUnRegisteredDependents", true, r =>
            {
                foreach (var p in r.A("Patients").OfType<JsonObject>())
                {
                    if (Json.S(p, "PatientIdEncrypted") == null) // a dependent the user entered (not on the plan's list): add as new
                    {
                        var rel = _store.Arr("Relationships").OfType<JsonObject>().FirstOrDefault(x => Json.S(x, "RelationshipType") == Json.S(p, "Relationship"));
                        NewPatient(r.User, Json.S(p, "FirstName"), Json.S(p, "LastName"), Json.S(p, "DateOfBirth"), Json.S(p, "Gender"), Json.L(p, "RelationshipId") is long id && id > 0 ? id : Json.L(rel, "RelationshipTypeId"));
                        continue;
                    }
                    var pending = _store.Find("UnregisteredDependents", "PatientIdEncrypted", Json.S(p, "PatientIdEncrypted"));
                    if (pending == null || Json.S(pending, "UserName") != Json.S(r.User, "UserName")) throw new ApiError("patient_notfound", "That dependent is not waiting to be added.", 404);
                    _store.Remove("UnregisteredDependents", pending);
                    var added = NewPatient(r.User, Json.S(pending, "FirstName"), Json.S(pending, "LastName"), Json.S(pending, "DateOfBirth"), Json.S(pending, "Gender"), Json.L(pending, "RelationshipId"));
                    added["PatientIdEncrypted"] = Json.S(pending, "PatientIdEncrypted");
                    added["Contact"]["PatientIdEncrypted"] = Json.S(pending, "PatientIdEncrypted");
                    added["ContactId"] = Json.S(pending, "ContactId");
                    var ids = r.User["PatientIds"] as JsonArray;
                    ids.RemoveAt(ids.Count - 1);
                    ids.Add(Json.S(pending, "PatientIdEncrypted"));
                }
                return new JsonObject { ["Patients"] = Dependents(r.User) };
            });
            On("PatientDetail/AddDependent", true, r =>
            {
                var added = NewPatient(r.User, r.S("FirstName"), r.S("LastName"), r.S("DateOfBirth"), r.S("Gender"), r.L("RelationshipTypeId"));
                added["PatientLanguageId"] = r.L("PatientLanguageId");
                added["IsHearingImpaired"] = r.B("IsHearingImpaired");
                return new JsonObject { ["Patients"] = Dependents(r.User) };
            });
            On("PatientDetail/DeleteDependent", true, r => { Unlink(r.User, r.S("PatientIdEncrypted")); return new JsonObject { ["Patients"] = Dependents(r.User) }; });
            On("PatientDetail/RemoveAssociation", true, r => { Unlink(r.User, r.S("PatientIdEncrypted")); return new JsonObject { ["Patients"] = Dependents(r.User) }; });
            On("PatientDetail/InviteAdultDependent", true, r =>
            {
                var p = Patient(r);
                string email = r.S("Email");
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
                var invite = _store.Add("Invites", new JsonObject { ["Token"] = _store.NewToken(), ["Email"] = email, ["PatientIdEncrypted"] = Json.S(p, "PatientIdEncrypted"),
                    ["EligibilityInformation"] = new JsonObject { ["FirstName"] = Json.S(p, "FirstName"), ["LastName"] = Json.S(p, "LastName") } });
                _store.Add("Outbox", new JsonObject { ["To"] = email, ["Subject"] = "You're invited", ["Token"] = Json.S(invite, "Token") });
                return null;
            });
            On("PatientDetail/AddServiceCode", true, r =>
            {
                var p = Patient(r);
                var account = _store.Arr("ServiceCodes").OfType<JsonObject>().FirstOrDefault(c => string.Equals(Json.S(c, "Code"), r.S("Code")?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ApiError("elig_invalidregcode", "That service code is not valid.");
                var services = p["Services"] as JsonArray ?? (JsonArray)(p["Services"] = new JsonArray());
                if (services.Any(s => (string)s == Json.S(account, "Code"))) throw new ApiError("elig_regcodeused", "This service has already been added.");
                services.Add(Json.S(account, "Code"));
                return null;
            });

            // Contact info and profile
            On("PatientDetail/ContactInfo", true, r => new JsonObject { ["PatientContact"] = Patient(r)["Contact"]?.DeepClone() });
            On("PatientDetail/UpdateContactInfo", true, r =>
            {
                var contact = r.O("PatientContact") ?? throw new ApiError("validation_contact_empty", "Contact information is missing.");
                var p = PatientOf(r, Json.S(contact, "PatientIdEncrypted"));
                string email = Json.S(contact, "EmailAddress");
                // An e-mail may be shared: the app warns (CheckEmailAdressExists) and saves when the user confirms.
                if (!string.IsNullOrEmpty(email) && !email.Contains('@')) throw new ApiError("validation_email_invalid", "Please enter a valid e-mail address.");
                p["Contact"] = contact.DeepClone();
                foreach (var f in new[] { "FirstName", "LastName", "Gender", "PatientLanguageId", "IsHearingImpaired" }) if (contact[f] != null) p[f] = contact[f].DeepClone();
                p["HasAddress"] = !string.IsNullOrWhiteSpace(Json.S(contact, "Address1")) && !string.IsNullOrWhiteSpace(Json.S(contact, "ZipCode"));
                p["MustUpdateProfile"] = !Json.B(p, "HasAddress"); // a profile without an address must be completed
                p["LastProfileUpdate"] = DateTime.UtcNow.ToString("o");
                return new JsonObject { ["PatientContact"] = contact.DeepClone() };
            });
            On("PatientDetail/LastProfileUpdate", true, r => new JsonObject { ["LastProfileUpdate"] = Patient(r)["LastProfileUpdate"]?.DeepClone() });
            On("PatientDetail/SaveProfilePicture", true, r =>
            {
                var p = Patient(r);
                if (string.IsNullOrEmpty(r.S("ImageData"))) throw new ApiError("validation_image_empty", "No picture was sent.");
                p["ProfilePicture"] = r.S("ImageData");
                p["ProfilePictureUrl"] = r.BaseUrl + "api/PatientDetail/ProfilePicture/" + Json.S(p, "PatientIdEncrypted") + "/" + r.S("FileName");
                return new JsonObject { ["Path"] = Json.S(p, "ProfilePictureUrl") };
            });
            On("PatientDetail/ClearProfilePicture", true, r => { var p = Patient(r); p.Remove("ProfilePicture"); p["ProfilePictureUrl"] = null; return new JsonObject { ["Path"] = null }; });
            On("PatientDetail/GetCustomDemographics", true, r => new JsonObject
            {
                ["Questions"] = _store.Arr("DemographicQuestions").DeepClone(),
                ["Answers"] = Patient(r)["DemographicAnswers"]?.DeepClone() ?? new JsonArray()
            });
            On("PatientDetail/UpdateCustomDemographics", true, r =>
            {
                var p = Patient(r);
                foreach (var a in r.A("Answers").OfType<JsonObject>())
                    if (_store.Find("DemographicQuestions", "Name", Json.S(a, "Name")) == null) throw new ApiError("demographics_unknown", "Unknown demographic question.");
                p["DemographicAnswers"] = Json.Array(r.A("Answers").OfType<JsonObject>().Select(a => Json.Pick(a, "Name", "Value")));
                return new JsonObject { ["Questions"] = _store.Arr("DemographicQuestions").DeepClone(), ["Answers"] = p["DemographicAnswers"].DeepClone() };
            });

            // Primary care physician
            On("PatientDetail/GetPcp", true, r => { var p = Patient(r); return new JsonObject { ["HasPrimaryCarePhysician"] = p["HasPrimaryCarePhysician"]?.DeepClone(), ["Pcp"] = p["PrimaryPhysician"]?.DeepClone() }; });
            On("PatientDetail/SavePcpFromManual", true, r =>
            {
                var p = Patient(r);
                var pcp = r.O("Pcp");
                if (r.B("HasPcp") && pcp != null && string.IsNullOrWhiteSpace(Json.S(pcp, "LastName"))) throw new ApiError("validation_pcp_name_empty", "Please enter the physician's name.");
                p["HasPrimaryCarePhysician"] = r.B("HasPcp");
                p["PrimaryPhysician"] = r.B("HasPcp") && pcp != null ? Json.Copy(pcp, "IsUploadedFromFile") : null;
                return new JsonObject { ["HasPrimaryCarePhysician"] = r.B("HasPcp"), ["Pcp"] = p["PrimaryPhysician"]?.DeepClone() };
            });
            On("PatientDetail/SavePcpFromSearch", true, r =>
            {
                var p = Patient(r);
                p["HasPrimaryCarePhysician"] = true;
                var pcp = r.O("Pcp") ?? throw new ApiError("validation_pcp_empty", "Please choose a physician.");
                // Only a physician from the directory search can be saved this way.
                if (!_store.Arr("Physicians").OfType<JsonObject>().Any(d => Json.S(d, "FirstName") == Json.S(pcp, "FirstName") && Json.S(d, "LastName") == Json.S(pcp, "LastName") && Json.S(d, "ZipCode") == Json.S(pcp, "ZipCode")))
                    throw new ApiError("pcp_notfound", "That physician is not in the directory.");
                p["PrimaryPhysician"] = pcp.DeepClone();
                return new JsonObject { ["HasPrimaryCarePhysician"] = true, ["Pcp"] = p["PrimaryPhysician"].DeepClone() };
            });

            // Medical information
            On("PatientDetail/Details", true, r =>
            {
                var p = Patient(r);
                return new JsonObject
                {
                    ["HasPatientMedications"] = p["HasPatientMedications"]?.DeepClone(), ["HasPatientAllergies"] = p["HasPatientAllergies"]?.DeepClone(),
                    ["HasPatientMedicalConditions"] = p["HasPatientMedicalConditions"]?.DeepClone(),
                    ["Allergies"] = _store.Arr("Allergies").DeepClone(), ["MedicalConditions"] = _store.Arr("MedicalConditions").DeepClone(),
                    ["MedicationFrequencies"] = _store.Arr("MedicationFrequencies").DeepClone(),
                    ["PatientMedications"] = p["Medications"]?.DeepClone(), ["PatientAllergies"] = p["Allergies"]?.DeepClone(),
                    ["PatientMedicalConditions"] = p["MedicalConditions"]?.DeepClone(),
                    ["SocialHistory"] = new JsonObject { ["Questions"] = p["SocialHistory"]?.DeepClone() ?? new JsonArray() }
                };
            });
            On("PatientDetail/Update", true, r =>
            {
                var p = Patient(r);
                var meds = new JsonArray();
                foreach (var m in r.A("PatientMedications").OfType<JsonObject>())
                {
                    var copy = Json.Copy(m);
                    if (Json.L(copy, "PatientMedicationId") == null) copy["PatientMedicationId"] = _store.NextId();
                    meds.Add(copy);
                }
                p["HasPatientMedications"] = r.B("HasPatientMedications");
                p["HasPatientAllergies"] = r.B("HasPatientAllergies");
                p["HasPatientMedicalConditions"] = r.B("HasPatientMedicalConditions");
                p["Medications"] = r.B("HasPatientMedications") ? meds : new JsonArray();
                p["Allergies"] = r.B("HasPatientAllergies") ? r.A("PatientAllergies").DeepClone() : new JsonArray();
                var conditions = (JsonArray)r.A("PatientMedicalConditions").DeepClone();
                foreach (var c in conditions.OfType<JsonObject>())
                {
                    if (Json.L(c, "MedicalConditionId") is not > 0 && string.IsNullOrWhiteSpace(Json.S(c, "Description"))) throw new ApiError("validation_medical_condition_empty", "Please describe the medical condition.");
                    if (Json.L(c, "PatientMedicalConditionId") is not > 0) c["PatientMedicalConditionId"] = _store.NextId(); // a new one, e.g. "Other" (-1)
                }
                p["MedicalConditions"] = r.B("HasPatientMedicalConditions") ? conditions : new JsonArray();
                if (r.Body["SocialHistory"] is JsonArray sh) p["SocialHistory"] = sh.DeepClone();
                return null;
            });

            // Insurance
            On("PatientDetail/GetInsuranceInfo", true, r => new JsonObject
            {
                ["RetailInsuranceInfo"] = _store.Arr("InsurancePayers").DeepClone(), ["InsuranceNameLabel"] = "Insurance name", ["SubscriberIdLabel"] = "Subscriber ID",
                ["SubscriberGroupNumberLabel"] = "Group number", ["SubscriberFirstNameLabel"] = "Subscriber first name", ["SubscriberLastNameLabel"] = "Subscriber last name",
                ["SubscriberDOBLabel"] = "Subscriber date of birth", ["InsuranceRelationshipToSubscriberLabel"] = "Relationship to subscriber",
                ["InsuranceSaveForFutureVisitsDefaultValue"] = true
            });
            On("PatientDetail/GetPatientInsuranceInfo", true, r => new JsonObject { ["PatientRetailInsuranceInfo"] = Json.Array((Patient(r)["Insurances"] as JsonArray).OfType<JsonObject>().Select(i => Json.Copy(i, "CardFront", "CardBack", "SentToEhr"))) });
            On("PatientDetail/AddPatientInsuranceInfo", true, r =>
            {
                var ins = FillInsurance(r, new JsonObject { ["PatientInsuranceId"] = "I" + _store.NextId(), ["isRTE"] = false });
                (Patient(r)["Insurances"] as JsonArray).Add(ins);
                return new JsonObject { ["PatientInsuranceId"] = Json.S(ins, "PatientInsuranceId"), ["PatientRetailInsuranceInfo"] = Json.Copy(ins, "CardFront", "CardBack", "SentToEhr") };
            });
            On("PatientDetail/UpdatePatientInsuranceInfo", true, r =>
            {
                var ins = FillInsurance(r, Insurance(Patient(r), r.S("PatientInsuranceId")));
                return new JsonObject { ["PatientInsuranceId"] = Json.S(ins, "PatientInsuranceId"), ["PatientRetailInsuranceInfo"] = Json.Copy(ins, "CardFront", "CardBack") };
            });
            On("PatientDetail/DeletePatientInsuranceInfo", true, r =>
            {
                var p = Patient(r);
                (p["Insurances"] as JsonArray).Remove(Insurance(p, r.S("PatientInsuranceId")));
                return null;
            });
            On("PatientDetail/SendInsuranceCardToEhr", true, r =>
            {
                var ins = UserPatients(r.User).SelectMany(p => (p["Insurances"] as JsonArray).OfType<JsonObject>()).FirstOrDefault(i => Json.S(i, "PatientInsuranceId") == r.S("PatientInsuranceId"))
                    ?? throw new ApiError("insurance_notfound", "That insurance is not on file.", 404);
                if (ins["CardFront"] == null) throw new ApiError("insurance_nocard", "No card photo has been saved for this insurance.");
                ins["SentToEhr"] = true;
                return null;
            });
            On("PatientDetail/UseSavedOrNewInsurance", true, r =>
            {
                var visit = VisitOf(r, r.S("VisitIdEncrypted"));
                var p = PatientOf(r, Json.S(visit, "PatientIdEncrypted"));
                // neither id: the patient continues without insurance, so the visit's insurance is cleared
                var ins = r.S("PatientInsuranceId") != null ? Insurance(p, r.S("PatientInsuranceId")) : r.S("InsuranceId") == null ? null : FillInsurance(r, new JsonObject { ["PatientInsuranceId"] = "I" + _store.NextId(), ["isRTE"] = false });
                if (ins != null && r.S("PatientInsuranceId") == null && r.B("SaveInsurance")) (p["Insurances"] as JsonArray).Add(ins);
                visit["PatientInsuranceId"] = Json.S(ins, "PatientInsuranceId");
                decimal fee = VisitFee(visit);
                return new JsonObject { ["PatientRetailInsuranceInfo"] = ins == null ? null : Json.Copy(ins, "CardFront", "CardBack"), ["Copay"] = fee };
            });

            // Tyto connected device
            On("PatientDetail/GetTytoTermsInfo", true, r =>
            {
                if (!Json.B(_store.Obj("Plan"), "HasTytoDeviceService")) throw new ApiError("tyto_notavailable", "Your plan does not include a connected device.");
                return Json.Copy(_store.Obj("Tyto"));
            });
            On("PatientDetail/GetTytoPairingInfo", true, r => Pairing(r, Json.S(Patient(r), "PatientIdEncrypted")));
            On("PatientDetail/GetTytoStationPairingInfo", true, r => Pairing(r, r.S("StationId") ?? throw new ApiError("tyto_nostation", "No station was given.")));

            // Adding a patient (registration options for the add-patient screens)
            On("PatientDetail/GetRegistrationOptions", true, r => new JsonObject
            {
                ["Accounts"] = Json.Array(_store.Arr("EmployerAccounts").OfType<JsonObject>().Select(a => Json.Pick(a, "Id", "Name", "IsSubscriberIdRequired", "SubscriberIdLabel"))),
                ["CareAuthorization"] = _store.Obj("CareAuthorization").DeepClone(),
                ["ConfigurableFields"] = new JsonArray(), ["Eligibility"] = new JsonObject { ["Label"] = "How are you covered?", ["Types"] = Json.S(r.User, "PatientIdEncrypted") == null ? new JsonArray()
                    : new JsonArray(new JsonObject { ["Code"] = "unlisteddependentofself", ["Label"] = "A dependent on my plan" }) }, // a registered user adds dependents on their own plan
                ["Genders"] = Json.Array(_store.Arr("Genders").OfType<JsonObject>().Select(g => Json.Pick(g, "Id", "Name"))),
                ["Languages"] = Json.Array(_store.Arr("Languages").OfType<JsonObject>().Select(l => new JsonObject { ["Id"] = Json.L(l, "PatientLanguageId"), ["Name"] = Json.S(l, "Name") })),
                ["Relationships"] = RegistrationRelationships(true),
                ["Settings"] = new JsonObject { ["MinAgeForSelfRegistration"] = 18 }
            });
            On("PatientDetail/AddPatient", true, r =>
            {
                var d = r.O("Demographics") ?? throw new ApiError("validation_demographics_empty", "Patient details are missing.");
                bool myself = r.B("RegisteringMyself");
                if (myself && Json.S(r.User, "PatientIdEncrypted") != null) throw new ApiError("registration_selfexists", "You are already registered as a patient.");
                var dob = DateTime.TryParse(Json.S(d, "DateOfBirth"), out var b) ? b : DateTime.MinValue;
                if (!myself && dob > DateTime.Today.AddYears(-18) && !r.B("CareAuthorizationAccepted")) throw new ApiError("registration_careauthorization", "Please accept the care authorization for a minor.");
                var gender = _store.Find("Genders", "Id", Json.S(d, "GenderId"));
                var p = NewPatient(r.User, Json.S(d, "FirstName"), Json.S(d, "LastName"), Json.S(d, "DateOfBirth"), Json.S(gender, "Code") ?? Json.S(d, "Gender"), myself ? 1 : r.L("RelationshipId"));
                p["Contact"]["EmailAddress"] = Json.S(d, "EmailAddress");
                if (myself) r.User["PatientIdEncrypted"] = Json.S(p, "PatientIdEncrypted");
                return new JsonObject { ["PatientIdEncryped"] = Json.S(p, "PatientIdEncrypted"), ["Patients"] = Dependents(r.User) };
            });
        }

        // Relationships as RegistrationRelationship (string Id, Name), optionally without "Self".
        JsonArray RegistrationRelationships(bool withoutSelf) => Json.Array(_store.Arr("Relationships").OfType<JsonObject>()
            .Where(x => !withoutSelf || Json.L(x, "RelationshipTypeId") != 1)
            .Select(x => new JsonObject { ["Id"] = Json.S(x, "RelationshipTypeId"), ["Name"] = Json.S(x, "RelationshipType") }));

        JsonObject Pairing(Req r, string subject)
        {
            if (!Json.B(_store.Obj("Plan"), "HasTytoDeviceService")) throw new ApiError("tyto_notavailable", "Your plan does not include a connected device.");
            if (string.IsNullOrWhiteSpace(r.S("Ssid"))) throw new ApiError("tyto_nossid", "Please choose a Wi-Fi network.");
            string code = (BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(subject + "|" + r.S("Ssid") + "|" + r.S("SsidPassword")))) % 1000000).ToString("D6");
            return new JsonObject { ["PairingCode"] = code, ["QrCode"] = "TYTO:" + r.S("Ssid") + ":" + code };
        }
    }
}
