// AllSettingsPage (Advanced Settings): lists the settings, filters them by name, and saves one at a
// time through args.changeSetting (an [AjaxMethod] taking the setting's name and its new value as
// JSON); args.restart asks the web application to restart.
var AdvancedSettingsPage = {
    Init: function (args) {
        function post(url, values, done) {
            $.ajax({ url: url, type: 'POST', data: values, dataType: 'json' })
                .done(function (result) { done(true, result); })
                .fail(function (xhr) { done(false, xhr.responseText); });
        }
        function Setting(s) {
            var self = this;
            self.name = s.name;
            self.scope = s.scope;
            self.description = s.description;
            self.type = s.type;
            self.value = ko.observable(s.type === 'boolean' ? !!s.value : (s.value == null ? '' : String(s.value)));
            self.status = ko.observable('');
            self.save = function () {
                var value = self.value();
                if (self.type === 'number') value = value === '' ? null : Number(value);
                self.status('Saving...');
                post(args.changeSetting, { name: self.name, newValue: JSON.stringify(value) }, function (ok, result) {
                    self.status(ok ? 'Saved.' : 'Error: ' + result);
                });
                return false;
            };
        }
        var vm = {
            administrationUrl: args.administrationUrl,
            filter: ko.observable(window.location.hash ? window.location.hash.substring(1) : ''),
            settings: $.map(args.allSettings || [], function (s) { return new Setting(s); }),
            restartStatus: ko.observable(''),
            restart: function () {
                vm.restartStatus('Restarting...');
                post(args.restart, {}, function (ok) { vm.restartStatus(ok ? 'The web application is restarting.' : 'The restart failed.'); });
                return false;
            }
        };
        vm.visibleSettings = ko.computed(function () {
            var f = (vm.filter() || '').toLowerCase();
            return ko.utils.arrayFilter(vm.settings, function (s) { return !f || s.name.toLowerCase().indexOf(f) >= 0; });
        });
        ko.applyBindings(vm, document.getElementById('advanced-settings'));
    }
};
