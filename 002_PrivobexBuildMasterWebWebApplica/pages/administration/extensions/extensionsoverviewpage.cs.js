// ExtensionsOverviewPage: lists the installed extensions at once, then asks args.urlGetExtensions (an
// [AjaxMethod]) for the gallery's view: the installed ones with their latest versions, the ones
// available to install, or an error message. Installing (or updating) an extension opens the install
// dialog for its gallery name (denName).
var ExtensionsOverviewPage = {
    Init: function (args) {
        var vm = {
            installed: ko.observableArray(args.extensions || []),
            available: ko.observableArray([]),
            message: ko.observable('Checking the extension gallery...'),
            detailsUrl: function (e) { return '/administration/extensions/extension?ExtensionName=' + encodeURIComponent(e.name); },
            installUrl: function (e) { return '/administration/extensions/install?Extensions=' + encodeURIComponent(e.denName); },
            install: function (e) { return PrivobexWeb.openModal(vm.installUrl(e)); }
        };
        ko.applyBindings(vm, document.getElementById('extensions-overview'));
        $.ajax({ url: args.urlGetExtensions, type: 'POST', dataType: 'json', data: {} })
            .done(function (r) {
                if (r && r.errorMessage) { vm.message(r.errorMessage); return; }
                vm.installed((r && r.installed) || []);
                vm.available((r && r.available) || []);
                vm.message((r && r.installWarning) || '');
            })
            .fail(function () { vm.message('The extension gallery could not be reached.'); });
    }
};
