// PipelineOverviewPage: its links and buttons are the framework's (action links, modal links); the unsaved-changes warning is written by the page itself, so nothing more is needed here.
