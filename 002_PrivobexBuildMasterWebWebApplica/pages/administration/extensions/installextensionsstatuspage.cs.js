// InstallExtensionsStatusPage: polls args.getUpdateStatus (an [AjaxMethod]: null when no install was
// started, else { message, type: { error, information }, done }) until the install is done; then
// offers args.restartWeb (when given) to load the new extensions. The install ends by restarting the
// web application, which forgets it: a null status after one was seen means the install went through.
var InstallExtensionsStatusPage = {
    Init: function (args) {
        var vm = {
            message: ko.observable('Waiting for the install to start...'),
            error: ko.observable(false),
            done: ko.observable(false),
            canRestart: !!args.restartWeb,
            restartMessage: ko.observable(''),
            restart: function () {
                $.ajax({ url: args.restartWeb, type: 'POST', data: {} }).always(function () { vm.restartMessage('The web application is restarting.'); });
                return false;
            }
        };
        var started = false;
        function poll() {
            $.ajax({ url: args.getUpdateStatus, type: 'POST', dataType: 'json', data: {} }).done(function (s) {
                if (!s) { vm.message(started ? 'The extensions were installed; the web application restarted to load them.' : 'No extension install was started.'); vm.done(true); return; }
                started = true;
                vm.message(s.message || '');
                vm.error(!!(s.type && s.type.error));
                vm.done(!!s.done);
                if (!s.done) setTimeout(poll, 2000);
            }).fail(function () { setTimeout(poll, 5000); });
        }
        ko.applyBindings(vm, document.getElementById('install-extensions-status'));
        poll();
    }
};
