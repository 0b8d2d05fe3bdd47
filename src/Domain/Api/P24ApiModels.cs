/*
 * Holds the JSON shapes exchanged with the Przelewy24 REST API: outgoing requests to register,
 * verify and refund transactions, and incoming notifications and responses. Each property is bound
 * to an exact JSON key through JsonProperty, so C# names can be renamed freely but the key strings
 * must stay as they are. The classes carry no logic or validation. Newtonsoft.Json fills them when
 * a body is read and reads them when a request is written. P24Response<T> models the shared
 * data/responseCode envelope, with T chosen per call, for example P24TokenData or P24VerifyData,
 * while a few fields typed as JToken accept any JSON value without a fixed schema.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api
{
    /// <summary>
    /// Notification received from Przelewy24 after payment
    /// </summary>
    public class P24Notification
    {
        /// <summary>
        /// The numeric fields of P24Notification are non-nullable, so an absent key leaves 0, while
        /// an explicit JSON null for them makes Newtonsoft throw during deserialization.
        /// </summary>
        [JsonProperty("merchantId")]
        public int MerchantId { get; set; }

        [JsonProperty("posId")]
        public int PosId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        /// <summary>
        /// Amount and OriginAmount are two independent integers with no fractional part, and
        /// nothing here relates one to the other.
        /// </summary>
        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("originAmount")]
        public long OriginAmount { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        [JsonProperty("orderId")]
        public long OrderId { get; set; }

        [JsonProperty("methodId")]
        public int MethodId { get; set; }

        [JsonProperty("statement")]
        public string? Statement { get; set; }

        /// <summary>
        /// Sign is stored exactly as received and nothing in these types checks it against the
        /// other fields.
        /// </summary>
        [JsonProperty("sign")]
        public string? Sign { get; set; }
    }

    /// <summary>
    /// Payment method
    /// </summary>
    public class P24PaymentMethod
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("group")]
        public string? Group { get; set; }

        [JsonProperty("subgroup")]
        public string? Subgroup { get; set; }

        /// <summary>
        /// A missing status key yields false, which cannot be told apart from an explicit false.
        /// </summary>
        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("imgUrl")]
        public string? ImgUrl { get; set; }

        [JsonProperty("mobileImgUrl")]
        public string? MobileImgUrl { get; set; }

        [JsonProperty("mobile")]
        public bool Mobile { get; set; }

        /// <summary>
        /// JToken keeps whatever structure arrives, whether object, array or scalar, and is null
        /// when the key is absent, so it must be inspected with JToken APIs.
        /// </summary>
        [JsonProperty("availabilityHours")]
        public JToken? AvailabilityHours { get; set; }
    }

    /// <summary>
    /// Response for payment methods request
    /// </summary>
    public class P24PaymentMethodsResponse
    {
        /// <summary>
        /// Data is null when the key is absent or null, and an empty JSON array gives an empty
        /// list, so callers must null-check before enumerating.
        /// </summary>
        [JsonProperty("data")]
        public List<P24PaymentMethod>? Data { get; set; }

        [JsonProperty("agreements")]
        public JToken? Agreements { get; set; }

        /// <summary>
        /// ResponseCode is a JToken here but int? in P24RefundResponse and P24Response&lt;T&gt;, so
        /// a non-numeric code would load here and fail there.
        /// </summary>
        [JsonProperty("responseCode")]
        public JToken? ResponseCode { get; set; }
    }

    /// <summary>
    /// Notification received from Przelewy24 after refund
    /// </summary>
    public class P24RefundNotification
    {
        /// <summary>
        /// Unlike P24RefundItem's bool? status, Status in this notification is an int and becomes 0
        /// when the key is missing.
        /// </summary>
        [JsonProperty("orderId")]
        public long OrderId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("merchantId")]
        public int MerchantId { get; set; }

        [JsonProperty("requestId")]
        public string? RequestId { get; set; }

        [JsonProperty("refundsUuid")]
        public string? RefundsUuid { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        /// <summary>
        /// Timestamp stays a raw integer, and no conversion to a date happens in this type.
        /// </summary>
        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("sign")]
        public string? Sign { get; set; }
    }

    /// <summary>
    /// Request to create refund
    /// </summary>
    public class P24RefundRequest
    {
        /// <summary>
        /// With Newtonsoft's default NullValueHandling, unset properties such as RefundsUuid or
        /// UrlStatus are written as explicit JSON nulls rather than omitted.
        /// </summary>
        [JsonProperty("requestId")]
        public string? RequestId { get; set; }

        /// <summary>
        /// Refunds is written as a JSON array in list order, one object per P24RefundItem.
        /// </summary>
        [JsonProperty("refunds")]
        public List<P24RefundItem>? Refunds { get; set; }

        [JsonProperty("refundsUuid")]
        public string? RefundsUuid { get; set; }

        [JsonProperty("urlStatus")]
        public string? UrlStatus { get; set; }
    }

    /// <summary>
    /// Refund item
    /// </summary>
    public class P24RefundItem
    {
        /// <summary>
        /// P24RefundItem serves both as an outgoing refund entry and as an item of
        /// P24RefundResponse.Data.
        /// </summary>
        [JsonProperty("orderId")]
        public long OrderId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Status is bool?, so an item without the key keeps null instead of collapsing to false.
        /// </summary>
        [JsonProperty("status")]
        public bool? Status { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Response for refund
    /// </summary>
    public class P24RefundResponse
    {
        [JsonProperty("data")]
        public List<P24RefundItem>? Data { get; set; }

        /// <summary>
        /// ResponseCode is null when the response has no such key.
        /// </summary>
        [JsonProperty("responseCode")]
        public int? ResponseCode { get; set; }
    }

    /// <summary>
    /// Refund information
    /// </summary>
    public class P24RefundInfo
    {
        [JsonProperty("orderId")]
        public long OrderId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        /// <summary>
        /// Refunds holds one P24RefundInfoItem per refund entry and is null if the key is absent.
        /// </summary>
        [JsonProperty("refunds")]
        public List<P24RefundInfoItem>? Refunds { get; set; }
    }

    /// <summary>
    /// Refund info item
    /// </summary>
    public class P24RefundInfoItem
    {
        /// <summary>
        /// BatchId is a JToken here but long? in P24TransactionInfo, so the same key is read with
        /// different tolerance in the two types.
        /// </summary>
        [JsonProperty("batchId")]
        public JToken? BatchId { get; set; }

        [JsonProperty("requestId")]
        public string? RequestId { get; set; }

        /// <summary>
        /// Date is kept as a plain string, and no date parsing is done by this type.
        /// </summary>
        [JsonProperty("date")]
        public string? Date { get; set; }

        [JsonProperty("login")]
        public string? Login { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }
    }

    /// <summary>
    /// Request to register transaction
    /// </summary>
    public class P24RegisterTransactionRequest
    {
        /// <summary>
        /// The optional settings below are nullable types, so leaving them unset is distinct from
        /// sending 0 or false. Under default settings they are written as null rather than left
        /// out.
        /// </summary>
        [JsonProperty("merchantId")]
        public int MerchantId { get; set; }

        [JsonProperty("posId")]
        public int PosId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("client")]
        public string? Client { get; set; }

        [JsonProperty("address")]
        public string? Address { get; set; }

        [JsonProperty("zip")]
        public string? Zip { get; set; }

        [JsonProperty("city")]
        public string? City { get; set; }

        [JsonProperty("country")]
        public string? Country { get; set; }

        [JsonProperty("phone")]
        public string? Phone { get; set; }

        [JsonProperty("language")]
        public string? Language { get; set; }

        /// <summary>
        /// Method, TimeLimit and Channel are int?, so null means no value was assigned, while 0 is
        /// a value that gets sent.
        /// </summary>
        [JsonProperty("method")]
        public int? Method { get; set; }

        [JsonProperty("urlReturn")]
        public string? UrlReturn { get; set; }

        [JsonProperty("urlStatus")]
        public string? UrlStatus { get; set; }

        [JsonProperty("timeLimit")]
        public int? TimeLimit { get; set; }

        [JsonProperty("channel")]
        public int? Channel { get; set; }

        [JsonProperty("waitForResult")]
        public bool? WaitForResult { get; set; }

        [JsonProperty("regulationAccept")]
        public bool? RegulationAccept { get; set; }

        [JsonProperty("encoding")]
        public string? Encoding { get; set; }

        /// <summary>
        /// Sign is sent as whatever string the caller assigned, and this type does not compute it.
        /// </summary>
        [JsonProperty("sign")]
        public string? Sign { get; set; }

        /// <summary>
        /// Cart is serialized as an array of P24CartItem, or as null if never set under default
        /// settings.
        /// </summary>
        [JsonProperty("cart")]
        public List<P24CartItem>? Cart { get; set; }
    }

    /// <summary>
    /// Cart item
    /// </summary>
    public class P24CartItem
    {
        /// <summary>
        /// No totals are derived here. For example, Quantity 2 and Price 1500 stay two separate
        /// numbers in the JSON.
        /// </summary>
        [JsonProperty("sellerId")]
        public string? SellerId { get; set; }

        [JsonProperty("sellerCategory")]
        public string? SellerCategory { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("price")]
        public long Price { get; set; }

        [JsonProperty("number")]
        public string? Number { get; set; }
    }

    /// <summary>
    /// Response from Przelewy24 API wrapper
    /// </summary>
    public class P24Response<T>
    {
        /// <summary>
        /// For a reference-type T, Data is null when absent. For a value type such as bool, the
        /// unconstrained T? is plain T, so an absent key gives default(T), for example false.
        /// </summary>
        [JsonProperty("data")]
        public T? Data { get; set; }

        [JsonProperty("responseCode")]
        public int? ResponseCode { get; set; }
    }

    /// <summary>
    /// Token data from Przelewy24
    /// </summary>
    public class P24TokenData
    {
        /// <summary>
        /// Token is null when the data object lacks the key.
        /// </summary>
        [JsonProperty("token")]
        public string? Token { get; set; }
    }

    /// <summary>
    /// Verify data from Przelewy24
    /// </summary>
    public class P24VerifyData
    {
        /// <summary>
        /// Status here is a string, whereas the status keys in the other types are read as int or
        /// bool.
        /// </summary>
        [JsonProperty("status")]
        public string? Status { get; set; }
    }

    /// <summary>
    /// Test access response from Przelewy24
    /// </summary>
    public class P24TestAccessResponse
    {
        /// <summary>
        /// Data is a plain bool, so a missing key and a false result both read as false, and Error
        /// keeps any JSON shape.
        /// </summary>
        [JsonProperty("data")]
        public bool Data { get; set; }

        [JsonProperty("error")]
        public JToken? Error { get; set; }
    }

    /// <summary>
    /// Transaction information from Przelewy24
    /// </summary>
    public class P24TransactionInfo
    {
        [JsonProperty("statement")]
        public string? Statement { get; set; }

        [JsonProperty("orderId")]
        public long OrderId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        /// <summary>
        /// Status becomes 0 when the key is missing.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        [JsonProperty("date")]
        public string? Date { get; set; }

        [JsonProperty("dateOfTransaction")]
        public string? DateOfTransaction { get; set; }

        [JsonProperty("clientEmail")]
        public string? ClientEmail { get; set; }

        /// <summary>
        /// The JSON key's casing differs from the C# property name, and the attribute pins the
        /// exact key.
        /// </summary>
        [JsonProperty("accountMD5")]
        public string? AccountMd5 { get; set; }

        [JsonProperty("paymentMethod")]
        public int PaymentMethod { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("clientName")]
        public string? ClientName { get; set; }

        [JsonProperty("clientAddress")]
        public string? ClientAddress { get; set; }

        [JsonProperty("clientCity")]
        public string? ClientCity { get; set; }

        [JsonProperty("clientPostcode")]
        public string? ClientPostcode { get; set; }

        /// <summary>
        /// BatchId is long? here, so a missing or null value stays null instead of 0.
        /// </summary>
        [JsonProperty("batchId")]
        public long? BatchId { get; set; }

        /// <summary>
        /// Fee is held as text, and no numeric parsing is applied.
        /// </summary>
        [JsonProperty("fee")]
        public string? Fee { get; set; }
    }

    /// <summary>
    /// Request to verify transaction
    /// </summary>
    public class P24VerifyTransactionRequest
    {
        /// <summary>
        /// Every numeric field of the verify request is non-nullable, so each is always written, as
        /// 0 if never assigned.
        /// </summary>
        [JsonProperty("merchantId")]
        public int MerchantId { get; set; }

        [JsonProperty("posId")]
        public int PosId { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        [JsonProperty("orderId")]
        public long OrderId { get; set; }

        [JsonProperty("sign")]
        public string? Sign { get; set; }
    }
}
