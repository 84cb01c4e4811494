// PendingDiffsPage: shows the differences between the text in the opener's editor for
// args.instanceName (a text area named i_{instance name}) and args.newText, marked line by line,
// in args.currentTextElementId.
function BmPendingDiffsPage_Init(args) {
    var current = '';
    try {
        var $editor = window.parent && window.parent !== window ? window.parent.$('textarea') : $();
        $editor.each(function () { var ctx = window.parent.ko && window.parent.ko.dataFor(this); if (ctx && ctx.name === args.instanceName) current = $(this).val(); });
    } catch (e) { }
    var a = (args.newText || '').split('\n'), b = current.split('\n');
    var $out = $('#' + args.currentTextElementId).empty();
    var n = Math.max(a.length, b.length);
    for (var i = 0; i < n; i++) {
        if (a[i] === b[i]) { $out.append(document.createTextNode((a[i] || '') + '\n')); continue; }
        if (a[i] !== undefined) $out.append($('<span class="delete"></span>').text(a[i] + '\n'));
        if (b[i] !== undefined) $out.append($('<span class="insert"></span>').text(b[i] + '\n'));
    }
}
