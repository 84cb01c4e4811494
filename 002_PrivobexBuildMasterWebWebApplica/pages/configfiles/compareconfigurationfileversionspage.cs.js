// CompareConfigurationFileVersionsPage: builds a version picker beside each version's hidden input from
// args.versions (newest first; each with the instances modified in it), the second starting on the newest
// and the first on the one before it unless the URL chose them. Whenever an instance, version or the
// template option changes, posts them to args.url (which writes the differences as HTML, deletions and
// insertions marked) and shows the result in args.txtDiffs.
var CompareConfigurationFileVersionsPage = {
    Init: function (args) {
        var ids = [args.ddlInstance1, args.ddlVersion1, args.ddlInstance2, args.ddlVersion2, args.chkApplyTemplates];
        var versions = args.versions || [];
        $.each([args.ddlVersion1, args.ddlVersion2], function (n, id) {
            var $hidden = $('#' + id), $select = $('<select></select>'), start = versions[n === 0 && versions.length > 1 ? 1 : 0];
            $.each(versions, function (i, v) {
                var modified = (v.modifiedInstances || []).join(', ');
                $select.append($('<option></option>').val(v.value).text(v.text + (modified ? ' (' + modified + ')' : '')));
            });
            if (!$hidden.val() && start) $hidden.val(start.value);
            $select.val($hidden.val());
            $select.on('change', function () { $hidden.val($select.val()).trigger('change'); });
            $hidden.after($select);
        });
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
