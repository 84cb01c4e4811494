// PendingDiffsPage: shows the differences between args.newText (the saved version) and the text in the
// editor for args.instanceName (a text area whose knockout data is named so) of the page that opened this
// window (the save dialog, itself in the editor page), marked by diff_match_patch, in args.currentTextElementId.
function BmPendingDiffsPage_Init(args) {
    var current = '';
    try {
        var editor = window.opener.parent;
        editor.$('textarea').each(function () { var ctx = editor.ko && editor.ko.dataFor(this); if (ctx && ctx.name === args.instanceName) current = $(this).val(); });
    } catch (e) { }
    var dmp = new diff_match_patch(), diffs = dmp.diff_main(args.newText || '', current);
    dmp.diff_cleanupSemantic(diffs);
    var $out = $('#' + args.currentTextElementId).empty();
    $.each(diffs, function (i, d) {
        if (d[0] === DIFF_EQUAL) $out.append(document.createTextNode(d[1]));
        else $out.append($('<span></span>').addClass(d[0] === DIFF_DELETE ? 'delete' : 'insert').text(d[1]));
    });
}
