-- Settings of BuildMasterConfig: one row a key ("Section.Property").
CREATE TABLE Configuration (
    Key_Name VARCHAR(100) PRIMARY KEY,
    Value_Text TEXT NULL
);

-- Defaults the code needs. Settings that point at outside servers stay empty.
INSERT INTO Configuration (Key_Name, Value_Text) VALUES
    ('Service.Name', 'INEDOBMSVC'),
    ('Service.HighAvailabilityMode', 'False'),
    ('Service.CrashOnDbFailure', 'False'),
    ('Service.FailoverStaleTimer', '5'),
    ('Service.FailoverHeartbeat', '30'),
    ('Web.IntegratedAuthenticationEnabled', 'False'),
    ('Web.UserDirectoryId', '1'),
    ('Diagnostics.CeipEnabled', '0'),
    ('Diagnostics.MinimumLogLevel', '20'),
    ('Extensions.ExtensionsPath', '/var/lib/buildmaster/extensions'),
    ('Extensions.CommonCachePath', '/var/lib/buildmaster/extension-cache'),
    ('Extensions.UpdateFeedUrl', ''),
    ('Retention.KeepLastSystemExecutionCount', '1000'),
    ('Proxy.Enabled', 'False'),
    ('Onboarding.TutorialApplicationName', 'Tutorial');
