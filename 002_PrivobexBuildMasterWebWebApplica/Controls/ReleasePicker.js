// ReleasePicker: inedobmx_ReleasePicker(id) makes the release list a select2 box that shows each
// release with its pipeline's color; choosing "Create..." (an option with data-url) opens the page
// that creates a release.
function inedobmx_ReleasePicker(id) {
    var $select = $('#' + id);
    function format(option) {
        if (!option.element) return option.text;
        var color = $(option.element).attr('data-wfcol');
        var $text = $('<span></span>').text(option.text);
        return color ? $('<span></span>').append($('<span class="pipeline-color"></span>').css({ display: 'inline-block', width: '8px', height: '8px', marginRight: '5px', backgroundColor: color }), $text) : $text;
    }
    var $create = $select.find('option[data-url]').prop('disabled', false);
    if ($.fn.select2) $select.select2({ templateResult: format, templateSelection: format, width: 'style' });
    $select.on('change', function () {
        var $chosen = $select.find('option:selected');
        if ($chosen.attr('data-url')) { window.location.href = $chosen.attr('data-url'); }
    });
}
