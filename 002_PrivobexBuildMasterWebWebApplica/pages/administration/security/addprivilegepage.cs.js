// AddPrivilegePage: the roles and tasks to grant (or deny), the application (or application group)
// and environment they apply to; the choices are kept in the page's hidden inputs (args.taskId:
// "R{roleId}" and "T{taskId}" items comma-separated; args.applicationId: "A{id}" or "G{id}";
// args.environmentId: an id), which the Add button posts.
var AddPrivilegePage = {
    Init: function (args) {
        function options(map, prefix, nameOf) {
            var list = [];
            for (var id in map) if (map.hasOwnProperty(id)) list.push({ value: prefix + id, text: nameOf(map[id]) });
            return list;
        }
        var vm = {
            isDeny: !!args.isDeny,
            roles: options(args.roles || {}, 'R', function (r) { return r.Role_Name; }),
            tasks: options(args.tasks || {}, 'T', function (t) { return t.Task_Name; }),
            selectedRoles: ko.observableArray([]),
            selectedTasks: ko.observableArray([]),
            scopes: [{ value: '', text: '(all applications)' }]
                .concat(options(args.applicationGroups || {}, 'G', function (g) { return 'Group: ' + g.Name; }))
                .concat(options(args.applications || {}, 'A', function (a) { return a.Name; })),
            selectedScope: ko.observable(''),
            environments: [{ value: '', text: '(all environments)' }].concat(options(args.environments || {}, '', function (e) { return e; })),
            selectedEnvironment: ko.observable('')
        };
        function save() {
            $('#' + args.taskId).val(vm.selectedRoles().concat(vm.selectedTasks()).join(','));
            $('#' + args.applicationId).val(vm.selectedScope() || '');
            $('#' + args.environmentId).val(vm.selectedEnvironment() || '');
        }
        vm.selectedRoles.subscribe(save);
        vm.selectedTasks.subscribe(save);
        vm.selectedScope.subscribe(save);
        vm.selectedEnvironment.subscribe(save);
        ko.applyBindings(vm, document.getElementById('add-privilege'));
        save();
    }
};
