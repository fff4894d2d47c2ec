-- The payment requests table and the two stored procedures that CreatePaymentUI calls.
CREATE TABLE dbo.QuickWebPaymentRequest (
    RequestPaymentId uniqueidentifier NOT NULL PRIMARY KEY,
    QuickWebSingleUseToken nvarchar(200) NULL,
    CustomerReferenceNumber nvarchar(200) NULL,
    CurrencyCode nvarchar(10) NULL,
    PrincipalAmount nvarchar(50) NULL,
    PaymentReference nvarchar(200) NULL,
    AccountType nvarchar(50) NULL,
    RegisterPaymentAccount nvarchar(10) NULL,
    Portal bit NULL,
    PortalSave bit NULL,
    RunID uniqueidentifier NULL,
    JobGuid uniqueidentifier NULL,
    UserGuid uniqueidentifier NULL,
    LogGuid uniqueidentifier NULL,
    AnswerFileGuid uniqueidentifier NULL,
    JSON nvarchar(max) NULL,
    RequestedDate datetime NULL,
    Request nvarchar(max) NULL,
    Error nvarchar(max) NULL
)
GO

CREATE PROCEDURE dbo.spQuickWeb_CreatePayment
    @RequestPaymentId uniqueidentifier,
    @QuickWebSingleUseToken nvarchar(200),
    @CustomerReferenceNumber nvarchar(200) = NULL,
    @CurrencyCode nvarchar(10) = NULL,
    @PrincipalAmount nvarchar(50),
    @PaymentReference nvarchar(200) = NULL,
    @AccountType nvarchar(50) = NULL,
    @RegisterPaymentAccount nvarchar(10) = NULL,
    @Portal bit,
    @PortalSave bit,
    @RunID uniqueidentifier,
    @JobGuid uniqueidentifier,
    @UserGuid uniqueidentifier,
    @LogGuid uniqueidentifier,
    @AnswerFileGuid uniqueidentifier,
    @JSON nvarchar(max) = NULL,
    @RequestedDate datetime,
    @Request nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.QuickWebPaymentRequest (RequestPaymentId, QuickWebSingleUseToken, CustomerReferenceNumber, CurrencyCode,
        PrincipalAmount, PaymentReference, AccountType, RegisterPaymentAccount, Portal, PortalSave, RunID, JobGuid, UserGuid,
        LogGuid, AnswerFileGuid, JSON, RequestedDate, Request)
    VALUES (@RequestPaymentId, @QuickWebSingleUseToken, @CustomerReferenceNumber, @CurrencyCode,
        @PrincipalAmount, @PaymentReference, @AccountType, @RegisterPaymentAccount, @Portal, @PortalSave, @RunID, @JobGuid, @UserGuid,
        @LogGuid, @AnswerFileGuid, @JSON, @RequestedDate, @Request);
END
GO

-- The failure is recorded against the request id even when no payment row was written.
CREATE PROCEDURE dbo.spQuickWeb_SetProcessingError
    @RequestPaymentId uniqueidentifier,
    @Error nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.QuickWebPaymentRequest SET Error = @Error WHERE RequestPaymentId = @RequestPaymentId;
    IF @@ROWCOUNT = 0
        INSERT INTO dbo.QuickWebPaymentRequest (RequestPaymentId, Error) VALUES (@RequestPaymentId, @Error);
END
GO
