// Stand-in for Ameriabank's VPOS API, which cannot be reached here: a plain in-memory bank for one merchant.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AmeriabankVpos;

/// <summary>
/// Answers <c>POST …/api/VPOS/&lt;Operation&gt;</c> from payments and card bindings kept in memory, and
/// offers the customer's two actions on the payment page: pay with a card, or have the card declined.
/// </summary>
/// <remarks>
/// Payments stay unpaid until one of those actions is called. Nothing is persisted.
/// </remarks>
public sealed class AmeriabankVposHandler : HttpMessageHandler
{
    private const string Approved = "00";
    private const string CardDeclined = "05";
    private const string NotFound = "12";
    private const string Refused = "20";
    private const int InitApproved = 1;
    private const int InitRefused = 20;

    private readonly string _clientId;
    private readonly string _username;
    private readonly string _password;
    private readonly object _gate = new();
    private readonly List<Payment> _payments = [];
    private readonly Dictionary<string, Binding> _bindings = new(StringComparer.Ordinal);
    private int _references;

    /// <summary>
    /// Initializes a new instance of the <see cref="AmeriabankVposHandler"/> class.
    /// </summary>
    /// <param name="clientId">The merchant's client id.</param>
    /// <param name="username">The merchant's API username.</param>
    /// <param name="password">The merchant's API password.</param>
    public AmeriabankVposHandler(string clientId, string username, string password)
    {
        _clientId = clientId;
        _username = username;
        _password = password;
    }

    /// <summary>
    /// The customer pays a registered payment on the payment page. A payment opened with a card holder
    /// binds the card to that holder.
    /// </summary>
    /// <param name="paymentId">The payment's id.</param>
    /// <param name="cardNumber">The card number.</param>
    /// <param name="expDate">The card's expiry, MMYY.</param>
    /// <exception cref="InvalidOperationException">No such payment is waiting to be paid.</exception>
    public void Pay(string paymentId, string cardNumber, string expDate)
    {
        lock (_gate)
        {
            var payment = Registered(paymentId);
            payment.CardNumber = Mask(cardNumber);
            payment.ExpDate = expDate;
            if (payment.CardHolderId is { } holder)
            {
                var binding = new Binding(holder, "B" + Next(), payment.CardNumber, expDate);
                _bindings[holder] = binding;
                payment.BindingId = binding.Id;
            }

            Settle(payment);
        }
    }

    /// <summary>
    /// The customer's card is declined on the payment page.
    /// </summary>
    /// <param name="paymentId">The payment's id.</param>
    /// <exception cref="InvalidOperationException">No such payment is waiting to be paid.</exception>
    public void Decline(string paymentId)
    {
        lock (_gate)
        {
            var payment = Registered(paymentId);
            payment.Status = 6;
            payment.ResponseCode = CardDeclined;
        }
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        var marker = path.IndexOf("/api/VPOS/", StringComparison.Ordinal);
        if (request.Method != HttpMethod.Post || marker < 0 || request.Content is null)
        {
            return Answer(request, HttpStatusCode.NotFound, null);
        }

        // A body that is not a JSON object makes this line throw out of SendAsync, whereas a real
        // server would still answer with an HTTP response, so a caller cannot see a failed request
        // as a status code in this stub.
        var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken))!.AsObject();
        if (Text(body, "Username") != _username || Text(body, "Password") != _password
            || (body.ContainsKey("ClientID") && Text(body, "ClientID") != _clientId))
        {
            return Answer(request, HttpStatusCode.Unauthorized, null);
        }

        JsonObject? answer;
        lock (_gate)
        {
            answer = path[(marker + "/api/VPOS/".Length)..] switch
            {
                "InitPayment" => InitPayment(body),
                "GetPaymentDetails" => GetPaymentDetails(Find(Text(body, "PaymentID"))),
                "GetPaymentId" => FindByOrder(Text(body, "OrderID")) is { } found
                    ? new JsonObject { ["PaymentID"] = found.Id, ["ResponseCode"] = Approved }
                    : new JsonObject { ["ResponseCode"] = NotFound },
                "GetBindings" => GetBindings(),
                "DeactivateBinding" => DeactivateBinding(Text(body, "CardHolderID")),
                "MakeBindingPayment" => MakeBindingPayment(body),
                "RefundPayment" => RefundPayment(Find(Text(body, "PaymentID")), Amount(body)),
                "CancelPayment" => CancelPayment(Find(Text(body, "PaymentID"))),
                _ => null,
            };
        }

        return Answer(request, answer is null ? HttpStatusCode.NotFound : HttpStatusCode.OK, answer);
    }

    private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status, JsonObject? answer) => new(status)
    {
        RequestMessage = request,
        Content = new StringContent(answer?.ToJsonString() ?? string.Empty, Encoding.UTF8, "application/json"),
    };

    private JsonObject InitPayment(JsonObject body)
    {
        var orderId = Text(body, "OrderID");
        if (orderId is null || FindByOrder(orderId) is not null)
        {
            return new JsonObject { ["ResponseCode"] = InitRefused };
        }

        var payment = Register(orderId, body);
        payment.BackUrl = Text(body, "BackURL");
        payment.Description = Text(body, "Description");
        return new JsonObject { ["PaymentID"] = payment.Id, ["ResponseCode"] = InitApproved };
    }

    private static JsonObject GetPaymentDetails(Payment? payment)
    {
        if (payment is null)
        {
            return new JsonObject { ["ResponseCode"] = NotFound };
        }

        var answer = new JsonObject
        {
            ["ResponseCode"] = payment.ResponseCode,
            ["OrderStatus"] = payment.Status,
            ["Amount"] = payment.Amount,
            ["ApprovedAmount"] = payment.ApprovedAmount,
            ["DepositedAmount"] = payment.DepositedAmount,
            ["RefundedAmount"] = payment.RefundedAmount,
            ["Currency"] = payment.Currency,
        };
        foreach (var (name, value) in new[]
        {
            ("rrn", payment.Rrn), ("ApprovalCode", payment.ApprovalCode), ("CardNumber", payment.CardNumber),
            ("ExpDate", payment.ExpDate), ("CardHolderID", payment.CardHolderId), ("BindingID", payment.BindingId),
        })
        {
            if (value is not null)
            {
                answer[name] = value;
            }
        }

        return answer;
    }

    private JsonObject GetBindings()
    {
        var list = new JsonArray();
        foreach (var binding in _bindings.Values)
        {
            list.Add(new JsonObject
            {
                ["CardHolderID"] = binding.CardHolderId,
                ["CardPan"] = binding.CardPan,
                ["ExpDate"] = binding.ExpDate,
                ["IsAvtive"] = binding.IsActive,
            });
        }

        return new JsonObject { ["ResponseCode"] = Approved, ["CardBindingFileds"] = list };
    }

    private JsonObject DeactivateBinding(string? cardHolderId)
    {
        if (cardHolderId is null || !_bindings.TryGetValue(cardHolderId, out var binding) || !binding.IsActive)
        {
            return new JsonObject { ["ResponseCode"] = Refused };
        }

        binding.IsActive = false;
        return new JsonObject { ["ResponseCode"] = Approved };
    }

    private JsonObject MakeBindingPayment(JsonObject body)
    {
        var orderId = Text(body, "OrderID");
        var holder = Text(body, "CardHolderID");
        if (orderId is null || FindByOrder(orderId) is not null || holder is null
            || !_bindings.TryGetValue(holder, out var binding) || !binding.IsActive)
        {
            return new JsonObject { ["ResponseCode"] = Refused };
        }

        var payment = Register(orderId, body);
        payment.Description = Text(body, "Description");
        payment.CardNumber = binding.CardPan;
        payment.ExpDate = binding.ExpDate;
        payment.BindingId = binding.Id;
        Settle(payment);
        return new JsonObject { ["PaymentID"] = payment.Id, ["ResponseCode"] = Approved };
    }

    private static JsonObject RefundPayment(Payment? payment, decimal amount)
    {
        if (payment is not { Status: 2 } || amount <= 0 || amount > payment.DepositedAmount - payment.RefundedAmount)
        {
            return new JsonObject { ["ResponseCode"] = Refused };
        }

        payment.RefundedAmount += amount;
        if (payment.RefundedAmount == payment.DepositedAmount)
        {
            payment.Status = 4;
        }

        return new JsonObject { ["ResponseCode"] = Approved };
    }

    private static JsonObject CancelPayment(Payment? payment)
    {
        if (payment is not { Status: 0 or 1 })
        {
            return new JsonObject { ["ResponseCode"] = Refused };
        }

        payment.Status = 3;
        return new JsonObject { ["ResponseCode"] = Approved };
    }

    /// <summary>Registers a new payment, numbered in the order of registration.</summary>
    private Payment Register(string orderId, JsonObject body)
    {
        // Payment ids here are the counters 1, 2, 3 and so on, unlike Ameriabank's gateway, which
        // issues a GUID as the PaymentID.
        var payment = new Payment((_payments.Count + 1).ToString(CultureInfo.InvariantCulture), orderId, Amount(body))
        {
            Currency = Text(body, "Currency"),
            CardHolderId = Text(body, "CardHolderID"),
        };
        _payments.Add(payment);
        return payment;
    }

    /// <summary>Marks a payment paid in full, with a new reference number and approval code.</summary>
    private void Settle(Payment payment)
    {
        var reference = Next();
        payment.Status = 2;
        payment.ResponseCode = Approved;
        payment.ApprovedAmount = payment.Amount;
        payment.DepositedAmount = payment.Amount;
        payment.Rrn = reference.ToString("D12", CultureInfo.InvariantCulture);
        payment.ApprovalCode = reference.ToString("D6", CultureInfo.InvariantCulture);
    }

    private Payment Registered(string paymentId)
        => Find(paymentId) is { Status: 0 } payment
            ? payment
            : throw new InvalidOperationException($"No payment {paymentId} is waiting to be paid.");

    private Payment? Find(string? paymentId) => _payments.Find(p => p.Id == paymentId);

    private Payment? FindByOrder(string? orderId) => _payments.Find(p => p.OrderId == orderId);

    private int Next() => ++_references;

    /// <summary>Keeps only the last four digits of a card number.</summary>
    private static string Mask(string cardNumber) => cardNumber.Length <= 4
        ? cardNumber
        : new string('*', cardNumber.Length - 4) + cardNumber[^4..];

    /// <summary>A field's value as text, whether sent as a JSON string or number.</summary>
    private static string? Text(JsonObject body, string name) => body[name] is JsonValue value
        ? value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString()
        : null;

    private static decimal Amount(JsonObject body)
        => decimal.TryParse(Text(body, "Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0m;

    private sealed class Payment(string id, string orderId, decimal amount)
    {
        public string Id { get; } = id;

        public string OrderId { get; } = orderId;

        public decimal Amount { get; } = amount;

        public string? Currency { get; init; }

        public string? CardHolderId { get; init; }

        public string? BackUrl { get; set; }

        public string? Description { get; set; }

        public int Status { get; set; }

        public string ResponseCode { get; set; } = Approved;

        public decimal ApprovedAmount { get; set; }

        public decimal DepositedAmount { get; set; }

        public decimal RefundedAmount { get; set; }

        public string? Rrn { get; set; }

        public string? ApprovalCode { get; set; }

        public string? CardNumber { get; set; }

        public string? ExpDate { get; set; }

        public string? BindingId { get; set; }
    }

    private sealed class Binding(string cardHolderId, string id, string cardPan, string expDate)
    {
        public string CardHolderId { get; } = cardHolderId;

        public string Id { get; } = id;

        public string CardPan { get; } = cardPan;

        public string ExpDate { get; } = expDate;

        public bool IsActive { get; set; } = true;
    }
}
