// EditConfigurationFilePage: each instance's text in a text area; Save opens the "Save changes" dialog
// (args.getDiffUrl, with the modified instances) and, when it closes with its version notes and
// releases, posts the texts (as i_{instance name} form values, with configFileId, notes and releases)
// to args.saveFileUrl and reloads the page; "Compare / review changes" opens the same dialog. Links
// open the pages that add instances or templates, migrate and delete; a file deactivated or purged in the
// delete dialog leaves the editor for the application's configuration files (args.configurationFilesUrl).
// Each active instance's links open its edit and delete dialogs (i.updateUrl, i.deleteUrl), and a deleted
// instance can be restored through args.restoreInstanceUrl.
function BmInitializeEditConfigurationFilePage(args) {
    function Instance(i) {
        this.name = i.name;
        this.text = ko.observable(i.text || '');
        this.original = i.text || '';
        this.active = i.active;
        this.environment = i.environment;
        this.template = !!i.template;
        this.deleteUrl = i.deleteUrl;
        this.updateUrl = i.updateUrl;
    }
    var vm = {
        fileName: args.fileName || args.fileLocation,
        description: args.description,
        instances: $.map(args.configurationInstances || [], function (i) { return new Instance(i); }),
        templates: $.map(args.templateInstances || [], function (i) { return new Instance(i); }),
        message: ko.observable(''),
        links: [
            { text: 'Add instance', url: args.getNewInstanceUrl },
            { text: 'Add template', url: args.getNewTemplateUrl },
            { text: 'Compare / review changes', url: args.getDiffUrl, review: true },
            { text: 'Migrate', url: args.getMigrateUrl },
            { text: 'Delete file', url: args.deleteFileUrl, closedUrl: args.configurationFilesUrl }
        ],
        open: function (link) {
            if (link.review) return vm.save();
            return PrivobexWeb.openModal(link.url, 0, 0, null, link.closedUrl && function (result) { if (result) window.location.href = link.closedUrl; });
        },
        edit: function (instance) { return PrivobexWeb.openModal(instance.updateUrl); },
        remove: function (instance) { return PrivobexWeb.openModal(instance.deleteUrl); },
        restore: function (instance) {
            $.ajax({ url: args.restoreInstanceUrl, type: 'POST', data: { configurationFileId: args.configurationFileId, instanceName: instance.name } })
                .done(function () { window.location.reload(); })
                .fail(function (xhr) { vm.message(xhr.responseText || 'The instance could not be restored.'); });
            return false;
        }
    };
    vm.save = function () {
        var all = vm.instances.concat(vm.templates);
        var modified = $.map(all, function (x) { return x.active && x.text() !== x.original ? '&ModifiedInstances=' + encodeURIComponent(x.name) : null; });
        return PrivobexWeb.openModal(args.getDiffUrl + modified.join(''), 0, 0, null, function (result) {
            if (!result) return;
            var data = { configFileId: args.configurationFileId, notes: result.VersionNotes, releases: result.Releases };
            $.each(all, function (i, x) { if (x.active) data['i_' + x.name] = x.text(); });
            vm.message('Saving...');
            $.ajax({ url: args.saveFileUrl, type: 'POST', data: data })
                .done(function () { window.location.reload(); })
                .fail(function (xhr) { vm.message(xhr.responseText || 'The file could not be saved.'); });
        });
    };
    ko.applyBindings(vm, document.getElementById('edit-configuration-file'));
}
