// BuildOverviewPage: its links and buttons are the framework's (action links, modal links), so nothing more is needed here.
