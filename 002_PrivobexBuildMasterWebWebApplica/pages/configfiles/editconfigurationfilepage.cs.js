// EditConfigurationFilePage: each instance's text in a text area; Save posts them (as i_{instance
// name} form values, with configFileId and notes) to args.saveFileUrl and reloads the page. Links
// open the pages that add instances or templates, compare, migrate and delete; a deleted instance
// can be restored through args.restoreInstanceUrl.
function BmInitializeEditConfigurationFilePage(args) {
    function Instance(i) {
        this.name = i.name;
        this.text = ko.observable(i.text || '');
        this.active = i.active;
        this.template = !!i.template;
        this.deleteUrl = i.deleteUrl;
        this.updateUrl = i.updateUrl;
    }
    var vm = {
        fileName: args.fileName || args.fileLocation,
        description: args.description,
        instances: $.map(args.configurationInstances || [], function (i) { return new Instance(i); }),
        templates: $.map(args.templateInstances || [], function (i) { return new Instance(i); }),
        notes: ko.observable(''),
        message: ko.observable(''),
        links: [
            { text: 'Add instance', url: args.getNewInstanceUrl },
            { text: 'Add template', url: args.getNewTemplateUrl },
            { text: 'Compare / review changes', url: args.getDiffUrl },
            { text: 'Migrate', url: args.getMigrateUrl },
            { text: 'Delete file', url: args.deleteFileUrl }
        ],
        open: function (link) { return PrivobexWeb.openModal(link.url); },
        restore: function (instance) {
            $.ajax({ url: args.restoreInstanceUrl, type: 'POST', data: { configurationFileId: args.configurationFileId, instanceName: instance.name } })
                .done(function () { window.location.reload(); })
                .fail(function (xhr) { vm.message(xhr.responseText || 'The instance could not be restored.'); });
            return false;
        }
    };
    vm.save = function () {
        var data = { configFileId: args.configurationFileId, notes: vm.notes() };
        $.each(vm.instances.concat(vm.templates), function (i, x) { if (x.active) data['i_' + x.name] = x.text(); });
        vm.message('Saving...');
        $.ajax({ url: args.saveFileUrl, type: 'POST', data: data })
            .done(function () { window.location.reload(); })
            .fail(function (xhr) { vm.message(xhr.responseText || 'The file could not be saved.'); });
        return false;
    };
    ko.applyBindings(vm, document.getElementById('edit-configuration-file'));
}
