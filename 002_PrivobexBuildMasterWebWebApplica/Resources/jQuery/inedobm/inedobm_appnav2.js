// The application picker of the page header (HeaderApplicationTab): a select2 box that searches the
// applications through options.applicationDataUrl (an [AjaxMethod] answering {id, text, children}
// items, groups having ids starting with "g"), shows the favorites first, and opens the chosen
// application's overview.
(function ($) {
    $.fn.inedobm_appnav = function (options) {
        options = options || {};
        return this.each(function () {
            var $input = $(this);
            var $select = $('<select></select>').attr('id', $input.attr('id')).css('min-width', '240px');
            $input.replaceWith($select);
            if (options.selected) $select.append($('<option selected="selected"></option>').val(options.selected).html(options.placeholder));
            else $select.append('<option></option>');
            $select.select2({
                placeholder: options.placeholder,
                escapeMarkup: function (m) { return m; },
                disabled: !!options.readOnly,
                ajax: {
                    url: options.applicationDataUrl,
                    type: 'POST',
                    dataType: 'json',
                    delay: 200,
                    data: function (params) { return { searchTerm: params.term || '' }; },
                    processResults: function (data, params) { return { results: (params.term ? [] : options.favorites || []).concat(data || []) }; }
                }
            });
            $select.on('select2:select', function (e) {
                var id = e.params.data.id;
                if (id && id.charAt(0) !== 'g') window.location.href = '/applications/' + id + '/overview';
            });
            var $links = $('<span class="appnav-links"></span>');
            if (options.allApplicationsUrl) $links.append(' ', $('<a></a>').attr('href', options.allApplicationsUrl).text('All applications'));
            if (options.newApplicationUrl) $links.append(' ', $('<a></a>').attr('href', options.newApplicationUrl).text('New application'));
            $select.next().after($links);
        });
    };
})(jQuery);
