/*
 * Holds the result fields of a payment as plain get/set properties over private fields, with no
 * logic or validation. Monetary values are decimals and default to 0. Every other field is a
 * string that defaults to null, so a caller can't tell an unset field from an empty one by type
 * alone.
 */
namespace QuickWebConnector.App_Code
{
    public class CreatePaymentResponse
    {
        /// <summary>
        /// Kept apart from SurchargeAmount, so a caller wanting the total has to add the two
        /// itself.
        /// </summary>
        private decimal _PaymentAmount;
        private decimal _SurchargeAmount;
        private string _ReceiptNumber;
        private string _ResponseCode;
        private string _ResponseDescription;
        private string _SummaryCode;
        private string _SummaryDescription;
        /// <summary>
        /// Kept as an unparsed string, so this class does no date parsing, culture handling or
        /// time-zone conversion; callers parse it if they need a date.
        /// </summary>
        private string _CreatedDateTime;
        /// <summary>
        /// Kept as a string like CreatedDateTime, with no format enforced here.
        /// </summary>
        private string _SettlementDate;
        private string _CardHolderName;
        private string _CardScheme;

        public decimal PaymentAmount
        {
            get { return _PaymentAmount; }
            set { _PaymentAmount = value; }
        }

        public decimal SurchargeAmount
        {
            get { return _SurchargeAmount; }
            set { _SurchargeAmount = value; }
        }

        public string ReceiptNumber
        {
            get { return _ReceiptNumber; }
            set { _ReceiptNumber = value; }
        }

        public string ResponseCode
        {
            get { return _ResponseCode; }
            set { _ResponseCode = value; }
        }

        public string ResponseDescription
        {
            get { return _ResponseDescription; }
            set { _ResponseDescription = value; }
        }

        public string SummaryCode
        {
            get { return _SummaryCode; }
            set { _SummaryCode = value; }
        }

        public string CreatedDateTime
        {
            get { return _CreatedDateTime; }
            set { _CreatedDateTime = value; }
        }

        public string SettlementDate
        {
            get { return _SettlementDate; }
            set { _SettlementDate = value; }
        }

        public string CardHolderName
        {
            get { return _CardHolderName; }
            set { _CardHolderName = value; }
        }

        public string CardScheme
        {
            get { return _CardScheme; }
            set { _CardScheme = value; }
        }

        public string SummaryDescription
        {
            get { return _SummaryDescription; }
            set { _SummaryDescription = value; }
        }
    }
}
