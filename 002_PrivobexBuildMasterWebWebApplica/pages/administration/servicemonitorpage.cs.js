// ServiceMonitorPage (Service Status): polls args.statusJsonUrl every few seconds and shows the
// service's status, its task runners (each can be run now) and its log output; the buttons post to
// args.startUrl, args.stopUrl and args.restartUrl.
function BmServiceMonitorPage(args) {
    function post(url, done) {
        $.ajax({ url: url, type: 'POST', data: {} }).always(function () { if (done) done(); });
    }
    var vm = {
        serviceName: args.serviceName,
        status: ko.observable('Loading...'),
        actionMessage: ko.observable(''),
        canStart: ko.observable(false),
        canStop: ko.observable(false),
        executers: ko.observableArray([]),
        start: function () { vm.actionMessage('Starting...'); post(args.startUrl, refresh); return false; },
        stop: function () { vm.actionMessage('Stopping...'); post(args.stopUrl, refresh); return false; },
        restart: function () { vm.actionMessage('Restarting...'); post(args.restartUrl, refresh); return false; },
        runNow: function (executer) { post(executer.runNowUrl, refresh); return false; }
    };
    var $output = $('.live-output');
    function refresh() {
        $.ajax({ url: args.statusJsonUrl, type: 'POST', data: {}, dataType: 'json' }).done(function (s) {
            vm.status(s.status);
            vm.actionMessage(s.actionMessage || '');
            vm.canStart(!!s.canStart);
            vm.canStop(!!s.canStop);
            vm.executers(s.executers || []);
            $.each(s.outputEntries || [], function (i, e) {
                $output.append($('<div></div>').addClass(e.severity).text(e.message));
            });
        }).fail(function () { vm.status('Unknown (the status could not be read)'); });
    }
    ko.applyBindings(vm, document.getElementById('service-monitor'));
    refresh();
    setInterval(refresh, 5000);
}
