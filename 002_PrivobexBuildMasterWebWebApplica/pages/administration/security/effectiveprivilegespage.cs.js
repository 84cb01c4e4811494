// EffectivePrivilegesPage: lists the tasks the chosen user may perform (in the chosen application
// and environment), read from args.ajaxUrl whenever a choice changes.
var EffectivePrivilegesPage = {
    Init: function (args) {
        var $container = $('#' + args.containerId);
        function value(id) { return id ? $('#' + id).val() : ''; }
        function refresh() {
            var user = value(args.userControlId);
            if (!user) { $container.empty(); return; }
            $.ajax({
                url: args.ajaxUrl, type: 'POST', dataType: 'json',
                data: { directoryId: args.directoryId, userName: user, applicationId: value(args.appControlId), environmentId: value(args.envControlId), feedId: value(args.feedControlId) }
            }).done(function (tasks) {
                $container.empty();
                if (!tasks) { $container.text('The user was not found.'); return; }
                if (tasks.length === 0) { $container.text('The user may perform no tasks here.'); return; }
                var $ul = $('<ul></ul>');
                $.each(tasks, function (i, t) { $ul.append($('<li></li>').text(t)); });
                $container.append($ul);
            }).fail(function (xhr) { $container.text(xhr.responseText || 'The privileges could not be read.'); });
        }
        $.each([args.userControlId, args.appControlId, args.envControlId, args.feedControlId], function (i, id) { if (id) $('#' + id).on('change', refresh); });
        refresh();
    }
};
