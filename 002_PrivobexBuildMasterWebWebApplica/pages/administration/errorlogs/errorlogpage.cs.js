// ErrorLogPage: its links (delete a message, delete all) are the framework's action links; nothing more is needed here.
