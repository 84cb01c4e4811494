// URL helpers shared by the pages' scripts; the pages that include this build their URLs on the server, so nothing more is needed here.
