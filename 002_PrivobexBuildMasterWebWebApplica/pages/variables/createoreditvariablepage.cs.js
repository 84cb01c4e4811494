// CreateOrEditVariablePage: the variable's name, value, flags and scope (one of environment, server
// role, server, application group, application, deployable); kept as JSON in a hidden form field
// named args.hiddenFieldName, which the Save button posts.
var CreateOrEditVariablePage = {
    Init: function (args) {
        var v = args.variable || {};
        function list(items) { return [{ id: '', name: '(none)' }].concat(items || []); }
        function num(x) { return x === '' || x === null || x === undefined ? null : Number(x); }
        var vm = {
            error: args.error,
            notInitialized: !!args.notInitialized,
            name: ko.observable(v.name || ''),
            value: ko.observable(v.value || ''),
            sensitive: ko.observable(!!v.sensitive),
            evaluateVariables: ko.observable(!!v.evaluateVariables),
            environments: list(args.environments), environmentId: ko.observable(v.environmentId == null ? '' : v.environmentId),
            roles: list(args.roles), roleId: ko.observable(v.roleId == null ? '' : v.roleId),
            servers: list(args.servers), serverId: ko.observable(v.serverId == null ? '' : v.serverId),
            groups: list(args.groups), applicationGroupId: ko.observable(v.applicationGroupId == null ? '' : v.applicationGroupId),
            applications: list(args.applications), applicationId: ko.observable(v.applicationId == null ? '' : v.applicationId),
            deployables: list(args.deployables), deployableId: ko.observable(v.deployableId == null ? '' : v.deployableId)
        };
        var $field = $('<input type="hidden" />').attr('name', args.hiddenFieldName).attr('id', args.hiddenFieldName);
        $('#__pageForm').append($field);
        function save() {
            $field.val(JSON.stringify({
                name: vm.name(), value: vm.value(), sensitive: vm.sensitive(), evaluateVariables: vm.evaluateVariables(), type: v.type,
                environmentId: num(vm.environmentId()), roleId: num(vm.roleId()), serverId: num(vm.serverId()),
                applicationGroupId: num(vm.applicationGroupId()), applicationId: num(vm.applicationId()), deployableId: num(vm.deployableId())
            }));
        }
        for (var k in vm) if (vm.hasOwnProperty(k) && ko.isObservable(vm[k])) vm[k].subscribe(save);
        ko.applyBindings(vm, document.getElementById('edit-variable'));
        save();
    }
};
