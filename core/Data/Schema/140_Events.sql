-- The events that are recorded into EventOccurences (and that event listeners wait for):
-- DEPCMP when a pipeline stage deployment execution ends (Executions_CompleteExecution), BLDDEP when
-- a build is marked as deployed (Builds_DeployBuild).
INSERT INTO Events (Event_Code, Event_Description) VALUES
    ('DEPCMP', 'Deployment completed'),
    ('BLDDEP', 'Build marked as deployed');
