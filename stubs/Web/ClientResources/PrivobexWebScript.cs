// The page framework's own script (Privobex.Web), served by ClientResourceHandler at
// /resources/PrivobexLibWeb/privobexweb.js: postbacks, modal dialogs (an iframe; closing it reloads
// the opener) and calls of [AjaxMethod] methods.
namespace Privobex.Web.ClientResources
{
    internal static class PrivobexWebScript
    {
        public const string Path = "/resources/PrivobexLibWeb/privobexweb.js";
        public const string Text = @"
var PrivobexWeb = (function () {
    function post(url, values, done) {
        var xhr = new XMLHttpRequest();
        xhr.open('POST', url, true);
        xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
        xhr.onload = function () { done && done(xhr.status, xhr.responseText); };
        var parts = [];
        for (var k in values) if (values.hasOwnProperty(k) && values[k] != null) parts.push(encodeURIComponent(k) + '=' + encodeURIComponent(values[k]));
        xhr.send(parts.join('&'));
    }
    function postBack(id) {
        var form = document.getElementById('__pageForm');
        document.getElementById('__postback').value = id;
        form.submit();
        return false;
    }
    function openModal(url) {
        var overlay = document.createElement('div');
        overlay.id = 'privobex-modal';
        overlay.setAttribute('style', 'position:fixed;left:0;top:0;right:0;bottom:0;background:rgba(0,0,0,.4);z-index:1000;');
        var frame = document.createElement('iframe');
        frame.src = url;
        frame.setAttribute('style', 'position:absolute;left:10%;top:8%;width:80%;height:80%;border:0;background:#fff;');
        overlay.appendChild(frame);
        document.body.appendChild(overlay);
        return false;
    }
    function modalClosed() {
        var overlay = document.getElementById('privobex-modal');
        if (overlay) overlay.parentNode.removeChild(overlay);
        window.location.reload();
    }
    function closeModal() {
        if (window.parent && window.parent !== window && window.parent.PrivobexWeb) window.parent.PrivobexWeb.modalClosed();
        else window.history.back();
        return false;
    }
    function action(link) {
        var msg = link.getAttribute('data-confirm');
        if (msg && !window.confirm(msg)) return false;
        var args = JSON.parse(link.getAttribute('data-action-args') || '{}');
        post(link.getAttribute('data-action-url'), args, function () { window.location.reload(); });
        return false;
    }
    function ajaxRender() {
        var els = document.querySelectorAll('[data-ajax-render]');
        for (var i = 0; i < els.length; i++) (function (el) {
            post(el.getAttribute('data-ajax-render'), {}, function (status, text) { el.innerHTML = text; });
        })(els[i]);
    }
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', ajaxRender); else ajaxRender();
    return { post: post, postBack: postBack, openModal: openModal, closeModal: closeModal, modalClosed: modalClosed, action: action };
})();
";
    }
}
