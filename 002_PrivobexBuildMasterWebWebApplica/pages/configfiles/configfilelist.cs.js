// ConfigFileList: the application's configuration files, read from args.url (an [AjaxMethod] taking
// applicationId and includeInactive), with links to edit, deploy, and see the history and versions
// of each; deleted files are shown on request, each with a link that restores it.
function BmConfigFileList_Init(args) {
    var vm = {
        showDeployables: !!args.showDeployables,
        canCreate: !!args.canCreate,
        createUrl: args.createUrl,
        files: ko.observableArray([]),
        inactiveCount: ko.observable(0),
        includeInactive: ko.observable(false),
        loading: ko.observable(true),
        openModal: function (url) { return PrivobexWeb.openModal(url); }
    };
    function load() {
        vm.loading(true);
        $.ajax({ url: args.url, type: 'POST', dataType: 'json', data: { applicationId: args.appId, includeInactive: vm.includeInactive() } })
            .done(function (r) { vm.files((r && r.dataRows) || []); vm.inactiveCount((r && r.totalRows) || 0); })
            .always(function () { vm.loading(false); });
    }
    vm.includeInactive.subscribe(load);
    ko.applyBindings(vm, document.getElementById('config-file-list'));
    load();
}
