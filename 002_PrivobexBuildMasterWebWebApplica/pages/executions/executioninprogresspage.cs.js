// ExecutionInProgressPage: shows the executions (their status and log) and polls args.UpdateUrl (an
// [AjaxMethod] taking executionId, nextLogSequence and showDebug) for new log entries until every
// execution has ended; then it goes on to args.RedirectUrl, unless an execution failed. The related
// executions' logs come whole on each poll, so only entries from an execution's next sequence on are
// added. args.CancelUrl cancels the execution (offered while it runs, when args.CanCancel).
var ExecutionInProgressPage = {
    Init: function (args) {
        function levelName(level) { return level >= 30 ? 'error' : level >= 20 ? 'warning' : level >= 10 ? 'info' : 'debug'; }
        function statusText(e) {
            if (e.RunState !== 'C') return e.RunState === 'P' ? 'Pending' : 'Executing';
            return e.Status === 'S' ? 'Succeeded' : e.Status === 'W' ? 'Succeeded with warnings' : e.Status === 'E' ? 'Failed' : 'Completed';
        }
        function Execution(e) {
            var self = this;
            self.id = e.Id;
            self.title = ko.observable(e.Title);
            self.status = ko.observable(statusText(e));
            self.entries = ko.observableArray([]);
            self.nextLogSequence = 0;
            self.update = function (m) {
                self.title(m.Title);
                self.status(statusText(m));
                $.each(m.LogEntries || [], function (i, l) { if (l.Sequence >= self.nextLogSequence) self.entries.push({ text: l.Text, level: levelName(l.Level), date: l.Date }); });
                if (m.NextLogSequence > self.nextLogSequence) self.nextLogSequence = m.NextLogSequence;
            };
            self.update(e);
        }
        var vm = {
            canShowDebug: !!args.CanShowDebug,
            canCancel: !!args.CanCancel,
            cancelUrl: args.CancelUrl,
            showDebug: ko.observable(false),
            executions: ko.observableArray($.map(args.Executions || [], function (e) { return new Execution(e); })),
            ended: ko.observable(!!args.ExecutionsEnded),
            serviceError: ko.observable(!!args.ServiceError),
            redirectUrl: ko.observable(args.RedirectUrl)
        };
        function find(id) { return ko.utils.arrayFirst(vm.executions(), function (x) { return x.id === id; }); }
        function main() { return find(args.InitialExecutionId) || vm.executions()[0]; }
        function poll() {
            var m = main();
            $.ajax({ url: args.UpdateUrl, type: 'POST', dataType: 'json', data: { executionId: args.InitialExecutionId, nextLogSequence: m ? m.nextLogSequence : 0, showDebug: vm.showDebug() } })
                .done(function (data) {
                    $.each(data.Executions || [], function (i, e) { var x = find(e.Id); if (x) x.update(e); else vm.executions.push(new Execution(e)); });
                    vm.serviceError(!!data.ServiceError);
                    if (data.RedirectUrl) vm.redirectUrl(data.RedirectUrl);
                    if (data.ExecutionsEnded) {
                        vm.ended(true);
                        if (vm.redirectUrl() && !data.AnyExecutionsFailed) window.location.href = vm.redirectUrl();
                    } else {
                        setTimeout(poll, 2000);
                    }
                })
                .fail(function () { setTimeout(poll, 5000); });
        }
        ko.applyBindings(vm, document.getElementById('execution-in-progress'));
        if (!vm.ended()) setTimeout(poll, 1000);
    }
};
