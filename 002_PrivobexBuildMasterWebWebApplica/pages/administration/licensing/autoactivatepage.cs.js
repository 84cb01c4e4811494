// AutoActivatePage: asks args.activateUrl (an [AjaxMethod] answering true or false) to activate the
// licence key, then shows the outcome in the status block; on failure it links to manual activation.
var AutoActivatePage = {
    Init: function (args) {
        var $status = $('#' + args.statusBlockID);
        $.ajax({ url: args.activateUrl, type: 'POST', dataType: 'json' })
            .done(function (activated) {
                if (activated) {
                    $status.removeClass('pending').addClass('success').text('BuildMaster was activated.');
                } else {
                    $status.removeClass('pending').addClass('error').empty()
                        .append('Automatic activation failed. ')
                        .append($('<a></a>').attr('href', args.manualPage).text('Activate manually'))
                        .append('.');
                }
            })
            .fail(function (xhr) {
                $status.removeClass('pending').addClass('error').text('Automatic activation failed: ' + xhr.responseText);
            });
    }
};
