// CreateOrEditTaskPage: shows the built-in notice (with the name) while the name is one of the
// built-in tasks'. The scope notices say why a task can't be scoped, which the server decides when
// it saves, so they stay hidden here.
var CreateOrEditTaskPage = {
    Init: function (args) {
        var $name = $('#' + args.nameTextBoxId), $builtIn = $('#' + args.builtInInfoBoxId);
        $.each([args.notApplicationScopableNotice, args.notEnvironmentScopableNotice, args.notFeedScopableNotice], function (i, id) { if (id) $('#' + id).hide(); });
        function update() {
            var name = $.trim($name.val() || '');
            var builtIn = $.grep(args.builtInInfoBoxTaskNames || [], function (n) { return n.toLowerCase() === name.toLowerCase(); }).length > 0;
            $builtIn.find('b').first().text(name);
            $builtIn.toggle(builtIn);
        }
        $name.on('input change', update);
        update();
    }
};
