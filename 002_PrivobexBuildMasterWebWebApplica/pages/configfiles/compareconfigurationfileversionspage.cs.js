// CompareConfigurationFileVersionsPage: whenever an instance, version or the template option changes,
// posts them to args.url (which writes the differences as HTML, deletions and insertions marked) and
// shows the result in args.txtDiffs.
var CompareConfigurationFileVersionsPage = {
    Init: function (args) {
        var ids = [args.ddlInstance1, args.ddlVersion1, args.ddlInstance2, args.ddlVersion2, args.chkApplyTemplates];
        function compare() {
            $.ajax({
                url: args.url, type: 'POST',
                data: {
                    configId: args.configId,
                    instance1: $('#' + args.ddlInstance1).val(), version1: $('#' + args.ddlVersion1).val(),
                    instance2: $('#' + args.ddlInstance2).val(), version2: $('#' + args.ddlVersion2).val(),
                    applyTemplates: $('#' + args.chkApplyTemplates).is(':checked')
                }
            }).done(function (html) { $('#' + args.txtDiffs).html(html); })
              .fail(function (xhr) { $('#' + args.txtDiffs).text(xhr.responseText || 'The versions could not be compared.'); });
        }
        $.each(ids, function (i, id) { if (id) $('#' + id).on('change', compare); });
        compare();
    }
};
