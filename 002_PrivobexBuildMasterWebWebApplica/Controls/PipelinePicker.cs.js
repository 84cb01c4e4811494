// PipelinePicker: inedobmx_WorkflowPicker(id) makes the pipeline list a select2 box that shows each
// pipeline with its color (the option's data-color).
function inedobmx_WorkflowPicker(id) {
    function format(option) {
        var color = option.element && $(option.element).attr('data-color');
        var $text = $('<span></span>').text(option.text);
        return color ? $('<span></span>').append($('<span class="pipeline-color"></span>').css({ display: 'inline-block', width: '8px', height: '8px', marginRight: '5px', backgroundColor: color }), $text) : $text;
    }
    $('#' + id).select2({ templateResult: format, templateSelection: format, width: 'resolve' });
}
