using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure;

// The host is configuration (test/live), the path is one per operation.
/// <summary>
/// Holds the Ameriabank AMeL VPOS endpoint path constants used for VPOS operations.
/// </summary>
internal static class AmeriabankEndpoints
{
    /// <summary>The default test-environment host for the Ameriabank VPOS gateway (HTTPS URI <c>https://servicestest.ameriabank.am/VPOS</c>).</summary>
    public const string TestBaseUrl = "https://servicestest.ameriabank.am/VPOS";

    /// <summary>The default production-environment host for the Ameriabank VPOS gateway (HTTPS URI <c>https://services.ameriabank.am/VPOS</c>).</summary>
    public const string LiveBaseUrl = "https://services.ameriabank.am/VPOS";

    /// <summary>
    /// This is a relative path with no leading slash, appended to the configured test or live host.
    /// Every public path is a compile-time concatenation with an operation name, so "api/VPOS/" +
    /// "GetBindings" gives "api/VPOS/GetBindings". Changing this prefix or any operation constant
    /// changes the wire path of every call that uses it.
    /// </summary>
    private const string OperationPath = "api/VPOS/";

    /// <summary>The VPOS operation path for creating a new payment (<c>api/VPOS/InitPayment</c>).</summary>
    public const string InitPayment = OperationPath + AmeriabankOperations.InitPayment;

    /// <summary>The VPOS operation path for reading payment details (<c>api/VPOS/GetPaymentDetails</c>).</summary>
    public const string GetPaymentDetails = OperationPath + AmeriabankOperations.GetPaymentDetails;

    /// <summary>The VPOS operation path for refunding a payment (<c>api/VPOS/RefundPayment</c>).</summary>
    public const string RefundPayment = OperationPath + AmeriabankOperations.RefundPayment;

    /// <summary>The VPOS operation path for cancelling a pre-authorized payment (<c>api/VPOS/CancelPayment</c>).</summary>
    public const string CancelPayment = OperationPath + AmeriabankOperations.CancelPayment;

    /// <summary>
    /// The VPOS operation path for reading the payment id an order identifier names
    /// (<c>api/VPOS/GetPaymentId</c>).
    /// </summary>
    public const string GetPaymentId = OperationPath + AmeriabankOperations.GetPaymentId;

    /// <summary>
    /// The VPOS operation path for listing card bindings (<c>api/VPOS/GetBindings</c>).
    /// </summary>
    public const string GetBindings = OperationPath + AmeriabankOperations.GetBindings;

    /// <summary>
    /// The VPOS operation path for removing a card binding (<c>api/VPOS/DeactivateBinding</c>).
    /// </summary>
    public const string DeactivateBinding = OperationPath + AmeriabankOperations.DeactivateBinding;

    /// <summary>
    /// The VPOS operation path for a charge against a listed card binding (<c>api/VPOS/MakeBindingPayment</c>).
    /// </summary>
    public const string MakeBindingPayment = OperationPath + AmeriabankOperations.MakeBindingPayment;
}
