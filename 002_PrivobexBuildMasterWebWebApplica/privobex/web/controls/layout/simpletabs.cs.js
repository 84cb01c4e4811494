// SimpleTabs (Privobex.Web.Controls.Layout): tabs whose panels are on the page. A tab whose link names
// a panel (href="#panel-id") is selected by a click, which shows its panel and hides the panels of the
// strip's other tabs; a tab that links to another page stays a plain link. Tabs written later (content
// loaded by AJAX) work the same; on load each strip shows the panel of its selected tab only.
(function () {
    function panel(li) {
        var a = li.querySelector('a'), href = a && a.getAttribute('href') || '';
        return href.length > 1 && href.charAt(0) === '#' ? document.getElementById(href.substring(1)) : null;
    }
    function select(selected) {
        var tabs = selected.parentNode.children;
        for (var i = 0; i < tabs.length; i++) {
            var p = panel(tabs[i]);
            tabs[i].classList.toggle('selected', tabs[i] === selected);
            if (p) p.style.display = tabs[i] === selected ? '' : 'none';
        }
    }
    document.addEventListener('click', function (e) {
        var a = e.target.closest ? e.target.closest('ul.simple-tabs > li > a') : null;
        if (!a || !panel(a.parentNode)) return;
        e.preventDefault();
        select(a.parentNode);
    });
    document.addEventListener('DOMContentLoaded', function () {
        var selected = document.querySelectorAll('ul.simple-tabs > li.selected');
        for (var i = 0; i < selected.length; i++) select(selected[i]);
    });
})();
