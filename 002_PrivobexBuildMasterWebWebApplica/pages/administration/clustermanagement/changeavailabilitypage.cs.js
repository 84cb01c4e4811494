// ChangeAvailabilityPage: turns high availability (the service) or load balancing (the web) on or
// off through args.getMachines (an [AjaxMethod] that saves the setting and restarts the web
// application), then pings args.pingMaster until the web application answers again.
function ChangeAvailabilityPageViewModel(args) {
    var self = this;
    self.isHighAvailability = !!args.isHighAvailability;
    self.isAvailable = ko.observable(!!args.isAvalilable);
    self.canChange = !!args.isEnterprise;
    self.message = ko.observable('');
    self.title = self.isHighAvailability ? 'High availability (service)' : 'Load balancing (web)';
    function waitForRestart() {
        $.ajax({ url: args.pingMaster, type: 'POST', data: {} })
            .done(function () { self.message('Saved; the web application has restarted.'); })
            .fail(function () { setTimeout(waitForRestart, 2000); });
    }
    self.toggle = function () {
        var enabled = !self.isAvailable();
        self.message('Saving...');
        $.ajax({ url: args.getMachines, type: 'POST', data: { highAvailability: self.isHighAvailability, enabled: enabled } })
            .always(function () { self.isAvailable(enabled); self.message('Waiting for the web application to restart...'); setTimeout(waitForRestart, 2000); });
        return false;
    };
}
