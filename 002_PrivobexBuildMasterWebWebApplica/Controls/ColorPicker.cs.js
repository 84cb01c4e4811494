// ColorPicker: $(input).ColorPicker() puts the browser's color chooser beside a hex color text input;
// a color chosen there fills the input, and a valid color typed into the input shows in the chooser.
(function ($) {
    $.fn.ColorPicker = function () {
        return this.each(function () {
            var $input = $(this);
            var $chooser = $('<input type="color" style="min-width: 0; width: 40px; padding: 0 2px; vertical-align: middle; margin-left: 4px;" />').insertAfter($input);
            function show() {
                var v = $.trim($input.val());
                if (/^#[0-9a-f]{3}$/i.test(v)) v = '#' + v[1] + v[1] + v[2] + v[2] + v[3] + v[3];
                if (/^#[0-9a-f]{6}$/i.test(v)) $chooser.val(v.toLowerCase());
            }
            show();
            $input.on('input change', show);
            $chooser.on('input change', function () { $input.val($chooser.val()).trigger('change'); });
        });
    };
})(jQuery);
