// Reorders a table's rows: each row (options.items, with options.identifiers giving their ids in
// order) gets move-up and move-down links; a move posts the row's id, the id of the row it swapped
// with and its new index (plus options.ajaxData) to the given URL, then swaps the rows.
(function ($) {
    $.fn.inedobm_sortableex = function (url, options) {
        options = options || {};
        return this.each(function () {
            var $table = $(this);
            var $rows = $table.find(options.items || 'tbody tr:has(td)');
            $rows.each(function (i) {
                $(this).attr('data-sort-id', (options.identifiers || [])[i]);
                var $cell = $('<td class="sort-buttons"></td>')
                    .append($('<a href="#" title="move up">&uarr;</a>').on('click', function () { return move($(this).closest('tr'), -1); }))
                    .append(' ')
                    .append($('<a href="#" title="move down">&darr;</a>').on('click', function () { return move($(this).closest('tr'), 1); }));
                $(this).append($cell);
            });
            $table.find('tr:has(th)').append('<th></th>');
            function move($row, delta) {
                var $items = $table.find(options.items || 'tbody tr:has(td)');
                var i = $items.index($row), j = i + delta;
                if (j < 0 || j >= $items.length) return false;
                var $other = $items.eq(j);
                var data = $.extend({ id: $row.attr('data-sort-id'), swappedId: $other.attr('data-sort-id'), idx: j }, options.ajaxData || {});
                $.ajax({ url: url, type: 'POST', data: data }).done(function () {
                    if (delta < 0) $row.insertBefore($other); else $row.insertAfter($other);
                }).fail(function (xhr) { window.alert(xhr.responseText || 'The row could not be moved.'); });
                return false;
            }
        });
    };
})(jQuery);
