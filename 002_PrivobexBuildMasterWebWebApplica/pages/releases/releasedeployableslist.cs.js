// ReleaseDeployablesList: the deployables of a release, read from args.GetDataUrl (an [AjaxMethod]
// taking applicationId, releaseNumber and returnUrl); when args.ReleaseNumberControlId names a
// release picker, the list follows its choice.
function ReleaseDeployablesListViewModel(args) {
    var self = this;
    self.deployables = ko.observableArray([]);
    self.manageUrl = ko.observable(null);
    self.showManageLink = !!args.ShowManageLink;
    self.loaded = ko.observable(false);
    self.load = function (releaseNumber) {
        if (!releaseNumber) { self.deployables([]); self.loaded(true); return; }
        $.ajax({ url: args.GetDataUrl, type: 'POST', dataType: 'json', data: { applicationId: args.AppId, releaseNumber: releaseNumber, returnUrl: args.ReturnUrl || '' } })
            .done(function (r) { self.deployables((r && r.Deployables) || []); self.manageUrl(r && r.ManageUrl); })
            .always(function () { self.loaded(true); });
    };
    if (args.ReleaseNumberControlId) {
        var $picker = $('#' + args.ReleaseNumberControlId);
        $picker.on('change', function () { self.load($picker.val()); });
        self.load($picker.val() || args.ReleaseNumber);
    } else {
        self.load(args.ReleaseNumber);
    }
}
