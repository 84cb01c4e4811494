// ServerDetailsPage: shows the server's status (HTML from args.statusEndpointUrl, as { text }) in
// args.statusContainerId, refreshed every few seconds.
var ServerDetailsPage = {
    Init: function (args) {
        function refresh() {
            $.ajax({ url: args.statusEndpointUrl, type: 'POST', dataType: 'json', data: {} })
                .done(function (r) { if (r && r.text != null) $('#' + args.statusContainerId).html(r.text); })
                .always(function () { setTimeout(refresh, 5000); });
        }
        refresh();
    }
};
