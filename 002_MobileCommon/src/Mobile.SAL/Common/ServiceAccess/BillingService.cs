/*
 * Client for billing calls, made with the user's credentials and pointed at "Billing" through the
 * base constructor. Each method puts its arguments into an anonymous object and passes it, with an
 * operation name, to the inherited Call, returning the typed response task without waiting on it.
 * The request and response shapes used here are defined below it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Request;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    public class BillingService : ServiceBase
    {
        public BillingService(string userName, string password) : base("Billing", userName, password) { }

        public Task<GetPaymentOptionsResponse> GetPaymentOptions() => Call<GetPaymentOptionsResponse>("GetPaymentOptions");

        /// <summary>
        /// Adding and updating a payment option both come back as GetPaymentOptionsResponse, the
        /// same type GetPaymentOptions returns.
        /// </summary>
        public Task<GetPaymentOptionsResponse> AddPaymentOption(PaymentOption paymentOption)
            => Call<GetPaymentOptionsResponse>("AddPaymentOption", new { PaymentOption = paymentOption });

        public Task<GetPaymentOptionsResponse> UpdatePaymentOption(PaymentOption paymentOption)
            => Call<GetPaymentOptionsResponse>("UpdatePaymentOption", new { PaymentOption = paymentOption });

        public Task<ServiceResponse> ConfirmVisitRequest(string visitIdEncrypted, ConfirmVisitRequestRequest request)
            => Call<ServiceResponse>("ConfirmVisitRequest", new { VisitIdEncrypted = visitIdEncrypted, Request = request });

        /// <summary>
        /// copayAmount is a float here, while ConfirmVisitRequestRequest.Copay is a nullable
        /// decimal. The response carries the payment authorization together with the Doctor and
        /// VideoProvider details for the visit.
        /// </summary>
        public Task<AuthorizeVisitPaymentResponse> AuthorizeVisitPayment(long userPaymentOptionId, string visitIdEncrypted, float copayAmount, bool enterWaitingRoom,
            string platform, string notifToken, string videoPlatformVersion)
            => Call<AuthorizeVisitPaymentResponse>("AuthorizeVisitPayment", new { UserPaymentOptionId = userPaymentOptionId, VisitIdEncrypted = visitIdEncrypted,
                CopayAmount = copayAmount, EnterWaitingRoom = enterWaitingRoom, Platform = platform, NotifToken = notifToken, VideoPlatformVersion = videoPlatformVersion });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Request
{
    /// <summary>
    /// Holds both card fields and a nullable PaymentOptionId in one request; nothing in this class
    /// checks which of them is filled in.
    /// </summary>
    public class ConfirmVisitRequestRequest
    {
        public string CardNumber { get; set; }
        public string CVV2 { get; set; }
        public int ExpirationMonth { get; set; }
        public int ExpirationYear { get; set; }
        public string NameOnCard { get; set; }
        public string ZipCode { get; set; }
        public decimal? Copay { get; set; }
        public int? PaymentOptionId { get; set; }
        public bool SavePaymentOption { get; set; }
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class GetPaymentOptionsResponse : ServiceResponse
    {
        /// <summary>
        /// Has no initializer, so it stays null when the response leaves it out.
        /// </summary>
        public List<PaymentOption> PaymentOptions { get; set; }
    }

    public class AuthorizeVisitPaymentResponse : ServiceResponse
    {
        public PaymentAuthorization PaymentAuthorization { get; set; }
        public Doctor Doctor { get; set; }
        public VideoProvider VideoProvider { get; set; }
    }
}
