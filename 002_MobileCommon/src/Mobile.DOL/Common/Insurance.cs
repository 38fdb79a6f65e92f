/*
 * Data objects for insurance: a patient's saved policy, a selectable payer with the fields that
 * payer requires, and the employer-account and eligibility records used by the user's plan and by
 * registration. They carry no logic beyond ToString returning a display name where it is
 * overridden.
 */
using System;
using System.Collections.Generic;

namespace Mobile.DOL.Common
{
    // An insurance saved for a patient.
    public class PatientRetailInsuranceInfo
    {
        public string PatientInsuranceId { get; set; }
        public string InsuranceId { get; set; }
        public string InsuranceName { get; set; }
        public string AlternateInsuranceName { get; set; }
        public string SubscriberId { get; set; }
        public string SubscriberFirstName { get; set; }
        public string SubscriberLastName { get; set; }
        public DateTime? SubscriberDob { get; set; }
        public string SubscriberGroupNumber { get; set; }
        public string RelationshipToSubscriberId { get; set; }
        public string InsuranceCardImageFrontUrl { get; set; }
        public string InsuranceCardImageBackUrl { get; set; }
        public bool isRTE { get; set; }
        public bool AddedFromRAV { get; set; }
        public bool IsMissingRequiredInformation { get; set; }
        public bool IsAddRow { get; set; }
    }

    // A payer the patient can choose, with the fields it requires.
    public class RetailInsuranceInfo
    {
        public string InsuranceId { get; set; }
        public string InsuranceName { get; set; }
        /// <summary>
        /// The only requirement that defaults to true; every other Requires and Supports flag
        /// starts as false.
        /// </summary>
        public bool RequiresSubscriberId { get; set; } = true;
        public bool RequiresSubscriberName { get; set; }
        public bool RequiresSubscriberDateOfBirth { get; set; }
        public bool RequiresSubscriberGroupNumber { get; set; }
        public bool RequiresRelationshipToSubscriber { get; set; }
        public bool RequiresAlternateInsuranceName { get; set; }
        public bool SupportsInsuranceCardImages { get; set; }
        public bool RequiresInsuranceCardImages { get; set; }
        /// <summary>
        /// Nullable, unlike the flags above, so a missing payer-level value (null) stays distinct
        /// from an explicit false.
        /// </summary>
        public bool? PayerConfigSupportsInsuranceCardImages { get; set; }
        public bool? PayerConfigRequiresInsuranceCardImages { get; set; }

        public override string ToString() { return InsuranceName; }
    }

    public class InsuranceInformation
    {
        /// <summary>
        /// Non-nullable Guid, so an unset account is Guid.Empty; EligibilityInformation uses Guid?
        /// instead, where null means no account.
        /// </summary>
        public Guid EmployerAccountId { get; set; }
        public string EmployerAccountName { get; set; }
        public string SubscriberId { get; set; }
    }

    public class EligibilityInformation
    {
        public Guid? EmployerAccountId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SubscriberId { get; set; }
        public string RegistrationCode { get; set; }
    }

    public class EligibilityAccount
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool HasRteClass { get; set; }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// Listed in RegistrationStart.Accounts; ToString returns DisplayName.
    /// </summary>
    public class EmployerAccounts
    {
        public Guid AccountId { get; set; }
        public string DisplayName { get; set; }
        public bool SubscriberIdRequired { get; set; }

        public override string ToString() { return DisplayName; }
    }
}
