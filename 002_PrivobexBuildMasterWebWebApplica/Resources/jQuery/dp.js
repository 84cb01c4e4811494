// Data-page helpers that the configuration file editor includes; its script (editconfigurationfilepage.cs.js) needs nothing from here.
