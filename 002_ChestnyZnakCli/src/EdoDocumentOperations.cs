namespace ChestnyZnakCli;

/// <summary>
/// The operations of the EDO XML action window: the type under which the signed file is uploaded
/// to the EDO operator (TrueApiClient.UploadEdoXmlAsync). The logistics messages stand on their
/// own; the receipt operations answer an incoming document; the annulment ones apply to a
/// document of either direction, whose word the window appends.
/// </summary>
public static class EdoDocumentOperations
{
    // A new document.
    public const string CreateDespatchAdviceShipped = "DESPATCHADVICE_SHIPPED";
    public const string CreateDespatchAdviceNotShipped = "DESPATCHADVICE_NOT_SHIPPED";
    public const string PrepareReceiptWaybill = "RECEIPT_WAYBILL_PREPARE";
    public const string SendPrepareReceipt = "RECEIPT_WAYBILL_SEND";

    // An answer to an incoming document.
    public const string ReceiptAccepted = "RECEIPT_ACCEPTED";
    public const string ReceiptRejected = "RECEIPT_REJECTED";
    public const string ReceiptAnnulmentRequest = "RECEIPT_ANNULMENT_REQUEST";
    public const string ReceiptAwaiting = "RECEIPT_AWAITING";
    public const string PrepareReceiptWaybillForDocument = "RECEIPT_WAYBILL_UPDATE";

    // The annulment of a document, incoming or outgoing.
    public const string OutgoingAnnulmentRequest = "ANNULMENT_REQUEST";
    public const string OutgoingAnnulmentViaWaybill = "ANNULMENT_VIA_WAYBILL";
}
