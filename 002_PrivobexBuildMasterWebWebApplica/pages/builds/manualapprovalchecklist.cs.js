// ManualApprovalChecklist: clicking the icon of a requirement the user can approve records the
// approval (with the comments typed beside it); clicking an approval's delete mark removes it. Both
// post the page back as the checklist's "add" or "delete" event (PrivobexWeb.raiseEvent).
(function ($) {
    $.fn.ManualApprovalChecklist = function () {
        return this.each(function () {
            var $list = $(this), id = this.id;
            $list.find('li').each(function (index) {
                var $item = $(this);
                $item.find('.icon.can-approve').css('cursor', 'pointer').attr('title', 'approve').on('click', function () {
                    $list.find('input[type=hidden]').first().val(index);
                    return PrivobexWeb.raiseEvent(id, 'add', $item.find('input[type=text]').first().val());
                });
            });
            $list.find('.approval .delete').css('cursor', 'pointer').attr('title', 'delete this approval').text('\u00d7').on('click', function () {
                return PrivobexWeb.raiseEvent(id, 'delete', $(this).attr('data-id'));
            });
        });
    };
})(jQuery);
