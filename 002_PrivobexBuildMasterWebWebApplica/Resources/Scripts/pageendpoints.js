// The endpoints of the data pages' scripts; this version has no data pages, so nothing more is needed here.
