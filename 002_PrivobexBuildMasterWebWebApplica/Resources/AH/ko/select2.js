// A knockout binding that makes a select element a select2 box: data-bind="select2: { ...options }".
(function () {
    if (!window.ko) return;
    ko.bindingHandlers.select2 = {
        init: function (element, valueAccessor) {
            var options = ko.unwrap(valueAccessor()) || {};
            if ($.fn.select2) $(element).select2(options);
            ko.utils.domNodeDisposal.addDisposeCallback(element, function () { if ($.fn.select2) $(element).select2('destroy'); });
        }
    };
})();
