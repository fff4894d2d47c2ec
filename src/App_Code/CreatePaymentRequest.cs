/*
 * Holds the values a caller sets for one payment hand-off request. Utility.BuildParametersRequest
 * reads this object and turns its string fields into escaped query parameters, skipping any that
 * are null or empty. It also reads the amount, which it skips when zero. Every member is a plain
 * get/set property over a private field, with no validation.
 */
namespace QuickWebConnector.App_Code
{
    public class CreatePaymentRequest
    {
        private string _CurrencyCode;
        /// <summary>
        /// Defaults to 0, and BuildParametersRequest leaves a zero amount out of the request
        /// entirely, so a zero amount can't be sent through this object.
        /// </summary>
        private decimal _PrincipalAmount;
        private string _PaymentReference;
        private string _CustomerReferenceNumber;
        private string _CancelUrl;
        private string _ErrorEmailToAddress;
        private string _AccountType;
        private string _RegisterPaymentAccount;
        /// <summary>
        /// Read by Utility.EvaluateParameters as line-separated key=value text. Each line becomes
        /// its own extra request parameter rather than a single value.
        /// </summary>
        private string _CustomField;
        private bool _Portal;
        private bool _PortalSave;

        public string CurrencyCode
        {
            get { return _CurrencyCode; }
            set { _CurrencyCode = value; }
        }

        public decimal PrincipalAmount
        {
            get { return _PrincipalAmount; }
            set { _PrincipalAmount = value; }
        }

        public string PaymentReference
        {
            get { return _PaymentReference; }
            set { _PaymentReference = value; }
        }

        public string CustomerReferenceNumber
        {
            get { return _CustomerReferenceNumber; }
            set { _CustomerReferenceNumber = value; }
        }


        public string ErrorEmailToAddress
        {
            get { return _ErrorEmailToAddress; }
            set { _ErrorEmailToAddress = value; }
        }

        public string AccountType
        {
            get { return _AccountType; }
            set { _AccountType = value; }
        }

        public string RegisterPaymentAccount
        {
            get { return _RegisterPaymentAccount; }
            set { _RegisterPaymentAccount = value; }
        }

        public string CustomField
        {
            get { return _CustomField; }
            set { _CustomField = value; }
        }

        public string CancelUrl
        {
            get { return _CancelUrl; }
            set { _CancelUrl = value; }
        }

        public bool Portal
        {
            get { return _Portal; }
            set { _Portal = value; }
        }

        public bool PortalSave
        {
            get { return _PortalSave; }
            set { _PortalSave = value; }
        }
    }
}
