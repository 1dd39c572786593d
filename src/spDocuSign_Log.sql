-- Transaction log of the "Send to DocuSign" action: one row per recipient of each envelope,
-- written through spDocuSign_Log when the connector's Logging setting is true.
CREATE TABLE DocuSign_Log (
    DocuSignLogId uniqueidentifier NOT NULL PRIMARY KEY,
    RunId uniqueidentifier NULL,
    UserGuid uniqueidentifier NULL,
    BusinessUnit uniqueidentifier NULL,
    RecipientName nvarchar(max) NULL,
    RecipientEMail nvarchar(max) NULL,
    EnvelopeId nvarchar(100) NULL,
    EMailSubject nvarchar(max) NULL,
    EMailBody nvarchar(max) NULL,
    Embedded bit NULL,
    DateTimeUTC datetime NULL,
    NumberDocuments int NULL
);
GO

CREATE PROCEDURE spDocuSign_Log
    @DocuSignLogId uniqueidentifier,
    @RunId uniqueidentifier,
    @UserGuid uniqueidentifier,
    @BusinessUnit uniqueidentifier,
    @RecipientName nvarchar(max),
    @RecipientEMail nvarchar(max),
    @EnvelopeId nvarchar(100),
    @EMailSubject nvarchar(max),
    @EMailBody nvarchar(max),
    @Embedded bit,
    @DateTimeUTC datetime,
    @NumberDocuments int
AS
BEGIN
    INSERT INTO DocuSign_Log (DocuSignLogId, RunId, UserGuid, BusinessUnit, RecipientName, RecipientEMail,
        EnvelopeId, EMailSubject, EMailBody, Embedded, DateTimeUTC, NumberDocuments)
    VALUES (@DocuSignLogId, @RunId, @UserGuid, @BusinessUnit, @RecipientName, @RecipientEMail,
        @EnvelopeId, @EMailSubject, @EMailBody, @Embedded, @DateTimeUTC, @NumberDocuments);
END
GO
