// CreateOrEditRetentionPolicyPage: the policy's form; Save posts its values (named as the policy's
// columns) to args.SavePolicyUrl, then closes the dialog, or shows the error the server wrote.
function BmCreateOrEditRetentionPolicyPage(args) {
    var m = args.Model || {};
    function val(v) { return v === null || v === undefined ? '' : String(v); }
    var vm = {
        typeOptions: args.TypeOptions || [],
        applications: [{ applicationId: '', displayName: '(any)' }].concat(args.Applications || []),
        groups: [{ applicationGroupId: '', displayName: '(any)' }].concat(args.Groups || []),
        environments: [{ environmentId: '', displayName: '(any)' }].concat(args.Environments || []),
        pipelines: [''].concat(args.Pipelines || []),
        name: ko.observable(val(m.RetentionPolicy_Name)),
        type: ko.observable(m.PurgeType_Code || ((args.TypeOptions || [])[0] || {}).id),
        applicationId: ko.observable(val(m.PurgeIn_Application_Id)),
        groupId: ko.observable(val(m.PurgeIn_ApplicationGroup_Id)),
        environmentId: ko.observable(val(m.PurgeIn_Environment_Id)),
        pipeline: ko.observable(val(m.PurgeIn_Pipeline_Name)),
        onlyDeployed: ko.observable(!!m.PurgeIn_OnlyDeployedReleases_Indicator),
        onlyRejected: ko.observable(!!m.PurgeIn_OnlyRejectedBuilds_Indicator),
        orphaned: ko.observable(!!m.PurgeOrphanedArtifacts_Indicator),
        count: ko.observable(val(m.Retention_Count)),
        size: ko.observable(val(m.Retention_Size)),
        days: ko.observable(val(m.Retention_Days_Count)),
        start: ko.observable(args.ExecutionStartTimeLocal || ''),
        end: ko.observable(args.ExecutionEndTimeLocal || ''),
        active: ko.observable(m.RetentionPolicy_Id ? !!m.Active_Indicator : true),
        error: ko.observable('')
    };
    vm.save = function () {
        vm.error('');
        $.ajax({
            url: args.SavePolicyUrl, type: 'POST',
            data: {
                RetentionPolicy_Id: val(m.RetentionPolicy_Id), RetentionPolicy_Name: vm.name(), PurgeType_Code: vm.type(),
                PurgeIn_Application_Id: vm.applicationId(), PurgeIn_ApplicationGroup_Id: vm.groupId(), PurgeIn_Environment_Id: vm.environmentId(),
                PurgeIn_Pipeline_Name: vm.pipeline(), PurgeIn_OnlyDeployedReleases_Indicator: vm.onlyDeployed(), PurgeIn_OnlyRejectedBuilds_Indicator: vm.onlyRejected(),
                PurgeOrphanedArtifacts_Indicator: vm.orphaned(), Retention_Count: vm.count(), Retention_Size: vm.size(), Retention_Days_Count: vm.days(),
                PurgeWindow_Start_Time: vm.start(), PurgeWindow_End_Time: vm.end(), Active_Indicator: vm.active()
            }
        }).done(function () { PrivobexWeb.closeModal(); })
          .fail(function (xhr) { vm.error(xhr.responseText || 'The policy could not be saved.'); });
        return false;
    };
    ko.applyBindings(vm, document.getElementById('retention-policy'));
}
