// The page framework's own script (Privobex.Web), served by ClientResourceHandler at
// /resources/PrivobexLibWeb/privobexweb.js: postbacks, modal dialogs (an iframe; closing it reloads
// the opener, or calls openModal's onClose with the arguments the dialog closed with; a dialog that closes
// without a refresh still reloads an opener that names what to show again, openModal's update) and calls
// of [AjaxMethod] methods. A reload or postback of the page itself, or its navigation after its dialog or
// action, first adds an element named __AhTrigger, which the pages' leave-page guards take for an update
// of the page rather than a leave.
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
    function markUpdate() {
        var trigger = document.createElement('input');
        trigger.type = 'hidden'; trigger.name = '__AhTrigger';
        document.body.appendChild(trigger);
    }
    function postBack(id) {
        var form = document.getElementById('__pageForm');
        document.getElementById('__postback').value = id;
        markUpdate();
        form.submit();
        return false;
    }
    var modalRedirect = null, modalOnClose = null, modalUpdate = false;
    function reload(url) {
        markUpdate();
        if (url) { window.location.href = url; return; }
        window.location.reload();
    }
    function raiseEvent(target, name, argument) {
        var form = document.getElementById('__pageForm');
        var values = { __eventTarget: target, __eventName: name, __eventArgument: argument == null ? '' : argument };
        for (var k in values) {
            var input = document.createElement('input');
            input.type = 'hidden'; input.name = k; input.value = values[k];
            form.appendChild(input);
        }
        document.getElementById('__postback').value = '';
        markUpdate();
        form.submit();
        return false;
    }
    function openModal(url, width, height, redirect, onClose, update) {
        modalRedirect = redirect || null;
        modalOnClose = onClose || null;
        modalUpdate = !!update;
        var overlay = document.createElement('div');
        overlay.id = 'privobex-modal';
        overlay.setAttribute('style', 'position:fixed;left:0;top:0;right:0;bottom:0;background:rgba(0,0,0,.4);z-index:1000;');
        var frame = document.createElement('iframe');
        frame.src = url;
        var w = width ? width + 'px' : '80%', h = height ? height + 'px' : '80%';
        frame.setAttribute('style', 'position:absolute;left:50%;top:50%;transform:translate(-50%,-50%);width:' + w + ';height:' + h + ';border:0;background:#fff;');
        overlay.appendChild(frame);
        document.body.appendChild(overlay);
        return false;
    }
    function modalClosed(url, refresh, args) {
        var overlay = document.getElementById('privobex-modal');
        if (overlay) overlay.parentNode.removeChild(overlay);
        if (modalOnClose && !url) return modalOnClose(args);
        if (refresh === false && !url && !modalUpdate) return;
        reload(url || modalRedirect);
    }
    function closeModal(url, refresh, args) {
        if (window.parent && window.parent !== window && window.parent.PrivobexWeb) window.parent.PrivobexWeb.modalClosed(url, refresh, args);
        else if (url) window.location.href = url;
        else window.history.back();
        return false;
    }
    function action(link) {
        var msg = link.getAttribute('data-confirm');
        if (msg && !window.confirm(msg)) return false;
        var args = JSON.parse(link.getAttribute('data-action-args') || '{}');
        post(link.getAttribute('data-action-url'), args, function () { reload(link.getAttribute('data-redirect')); });
        return false;
    }
    function ajaxRender() {
        var els = document.querySelectorAll('[data-ajax-render]');
        for (var i = 0; i < els.length; i++) (function (el) {
            post(el.getAttribute('data-ajax-render'), {}, function (status, text) { el.innerHTML = text; });
        })(els[i]);
    }
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', ajaxRender); else ajaxRender();
    function autoComplete(input) {
        var list = document.getElementById(input.id + '_values');
        var values = { __autocomplete: input.getAttribute('data-autocomplete'), term: input.value };
        var form = document.getElementById('__pageForm');
        for (var i = 0; form && i < form.elements.length; i++) {
            var e = form.elements[i];
            if (e.name && e.name !== '__postback' && !(e.type === 'checkbox' && !e.checked)) values[e.name] = e.value;
        }
        post(window.location.href, values, function (status, text) {
            if (status !== 200 || !list) return;
            list.innerHTML = '';
            JSON.parse(text).forEach(function (v) { var o = document.createElement('option'); o.value = v; list.appendChild(o); });
        });
    }
    document.addEventListener('input', function (e) {
        if (e.target && e.target.getAttribute && e.target.getAttribute('data-autocomplete')) autoComplete(e.target);
    });
    return { raiseEvent: raiseEvent, post: post, postBack: postBack, openModal: openModal, closeModal: closeModal, modalClosed: modalClosed, action: action };
})();
";
    }
}
