// ExecutionDetailsPage (OtterScript execution): each log scope's heading toggles it open or shut; a
// scope whose entries were not written with the page gets them from args.dataHandler (an
// [AjaxMethod] taking executionId and scopeSequence) when it is first opened.
var BmOtterScriptExecutionDetailsPage = {
    Init: function (args) {
        $(function () {
            $('.execution-details-list').on('click', 'h1.expandable', function () {
                var $li = $(this).closest('li');
                $li.toggleClass('collapsed');
                var $template = $li.children('.template-container');
                if ($li.hasClass('collapsed') || $template.children().length > 0 || $li.data('loaded')) return;
                $li.data('loaded', true);
                $.ajax({ url: args.dataHandler, type: 'POST', dataType: 'json', data: { executionId: args.executionId, scopeSequence: $li.attr('data-scopeseq') } })
                    .done(function (entries) {
                        var $pre = $('<pre></pre>');
                        $.each(entries || [], function (i, e) { $pre.append($('<span></span>').addClass(e.cssClass).attr('id', 'S' + e.scopeSeq + '.' + e.seq).text(e.text), '<br />'); });
                        $template.append($('<div class="log-entry-container"></div>').append($pre));
                    });
            });
        });
    }
};
