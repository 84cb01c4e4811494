// ApplicationAddPrivilegePage: the roles and tasks to grant (or deny) in the application, and the
// environment they apply to; kept in the page's hidden inputs (args.TasksInputId: "R{roleId}" and
// "T{taskId}" items comma-separated; args.EnvironmentScopeInputId: an id), which the Add button posts.
var ApplicationAddPrivilegePage = {
    Init: function (args) {
        function options(map, prefix) {
            var list = [];
            for (var id in map) if (map.hasOwnProperty(id)) list.push({ value: prefix + id, text: map[id].Name !== undefined ? map[id].Name : map[id] });
            return list;
        }
        var vm = {
            applicationName: args.ApplicationName,
            isDeny: !!args.IsDenyMode,
            roles: options(args.RoleIdsToEnvironmentSpecific || {}, 'R'),
            tasks: options(args.TaskIdsToEnvironmentSpecific || {}, 'T'),
            selectedRoles: ko.observableArray([]),
            selectedTasks: ko.observableArray([]),
            environments: [{ value: '', text: '(all environments)' }].concat(options(args.Environments || {}, '')),
            selectedEnvironment: ko.observable('')
        };
        function save() {
            $('#' + args.TasksInputId).val(vm.selectedRoles().concat(vm.selectedTasks()).join(','));
            $('#' + args.EnvironmentScopeInputId).val(vm.selectedEnvironment() || '');
        }
        vm.selectedRoles.subscribe(save);
        vm.selectedTasks.subscribe(save);
        vm.selectedEnvironment.subscribe(save);
        ko.applyBindings(vm, document.getElementById('application-add-privilege'));
        save();
    }
};
