/* The functions Renvavik calls in a bank page it replays; injected after jQuery by FFHTML.LoadJQuery. */

// Sets the field's value as typing would, followed by the key, input and change events.
function setInputText(id, value) {
    var el = document.getElementById(id);
    if (!el) return false;
    el.value = value;
    var types = ['keydown', 'keypress', 'input', 'keyup', 'change'];
    for (var i = 0; i < types.length; i++) {
        if (document.createEvent) {
            var e = document.createEvent('HTMLEvents');
            e.initEvent(types[i], true, true);
            el.dispatchEvent(e);
        } else if (('on' + types[i]) in el) {
            el.fireEvent('on' + types[i]);
        }
    }
    return true;
}

// Clicks the element; it and the links in it open in the same window.
function doClick(id) {
    var el = document.getElementById(id);
    if (!el) return false;
    el.removeAttribute('target');
    var links = el.getElementsByTagName('a');
    for (var i = 0; i < links.length; i++) links[i].removeAttribute('target');
    el.click();
    return true;
}

// Submits the element's form in the same window.
function doSubmit(id) {
    var el = document.getElementById(id);
    if (!el || !el.form) return false;
    el.form.removeAttribute('target');
    el.form.submit();
    return true;
}
