-- API keys (administration/api-keys) and the log of requests made with them.
CREATE TABLE ApiKeys (
    ApiKey_Id SERIAL PRIMARY KEY,
    ApiKey_Text VARCHAR(50) NOT NULL UNIQUE,
    ApiKey_Description TEXT NULL,
    ApiKey_Configuration TEXT NULL
);

CREATE TABLE ApiKeyAccessLogs (
    ApiKeyAccessLog_Id SERIAL PRIMARY KEY,
    ApiKey_Id INT NOT NULL REFERENCES ApiKeys (ApiKey_Id) ON DELETE CASCADE,
    Request_Date TIMESTAMP NOT NULL,
    Request_Url TEXT NOT NULL,
    Request_Method VARCHAR(20) NOT NULL,
    Request_Ip_Address VARCHAR(50) NULL,
    Response_StatusCode INT NULL,
    Request_Body BYTEA NULL,
    Response_Body BYTEA NULL
);
CREATE INDEX ApiKeyAccessLogs_Date ON ApiKeyAccessLogs (Request_Date DESC);
