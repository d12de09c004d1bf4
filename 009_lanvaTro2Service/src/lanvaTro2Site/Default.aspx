<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="lanvaTro2Site.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Search</title>
    <style type="text/css">
        body { font-family: Arial, sans-serif; font-size: 12px; }
        .fieldContainer { float: left; width: 240px; }
        .field input[type=text], .field select { width: 200px; margin: 2px 0; }
        .fieldLbl { font-weight: bold; margin-top: 6px; }
        .watermark { color: #999; font-style: italic; }
        .verified { border: 1px solid #00bb00; }
        .resultsContainer { margin-left: 250px; }
        .buttonsOutputDelete { margin-left: 250px; }
        .clear { clear: both; }
        .customTab { border: 1px solid #ccc; padding: 4px; }
        .ajax__tab_header > span { display: inline-block; padding: 3px 10px; margin-right: 2px; border: 1px solid #ccc; background: #eee; cursor: pointer; }
        .ajax__tab_header > span.ajax__tab_active { background: #fff; font-weight: bold; }
        .ajax__tab_header a { text-decoration: none; }
        .relevancelow, .relevancemed, .relevancehigh { display: inline-block; width: 3px; height: 10px; margin-right: 1px; }
        .relevancelow { background: #e68a00; } .relevancemed { background: #e6e600; } .relevancehigh { background: #00bb00; }
        .parentConfirm .overlay { position: fixed; top: 0; left: 0; width: 100%; height: 100%; background: #000; opacity: 0.3; }
        .parentConfirm .confirm { position: fixed; top: 80px; left: 30%; width: 400px; background: #fff; border: 1px solid #336; padding: 8px; }
        .roundedcornr_content_blue { background: #336; color: #fff; padding: 4px; }
        .listMain { list-style: none; margin: 0; padding: 0; border: 1px solid #999; background: #fff; }
        .itemsMain { padding: 1px 4px; } .itemsSelected { padding: 1px 4px; background: #336; color: #fff; }
    </style>
    <script type="text/javascript">
        // Client-side functions the code-behind registers or wires to its controls.
        function byId(id) { return document.getElementById(id); }
        function hiddenValue(id) { var f = byId(id); return f ? f.value : ''; }
        function box(name) { return byId('FIWTextBox' + name); }

        // The value typed in a box, or '' when it still shows its watermark label.
        function boxValue(name, label) {
            var b = box(name);
            if (!b) return '';
            var watermark = label !== undefined ? label : hiddenValue('hf' + b.id + 'Default');
            return (b.value === watermark) ? '' : b.value;
        }

        function setBoxById(id, value) {
            var b = byId(id);
            if (!b || value === undefined || value === null || value === '') return;
            b.value = value;
            b.className = b.className.replace('watermark', '');
        }

        function setBox(name, value) { setBoxById('FIWTextBox' + name, value); }

        // Back to the watermark label.
        function clearBox(id) {
            var b = byId(id);
            if (!b) return;
            b.value = hiddenValue('hf' + id + 'Default');
            if (b.className.indexOf('watermark') < 0) b.className += ' watermark';
        }

        // Shows (or, with an empty message, hides) the warning image beside a box.
        function showWarning(name, message) {
            var img = byId(name + 'warning');
            if (!img) return;
            img.title = message;
            img.alt = message ? '!' : '';
            img.style.visibility = message ? 'visible' : 'hidden';
        }

        function sessionId() { return hiddenValue('hidSessId'); }

        // Scripts the server registers run before the page has finished loading on a full postback:
        // such a call waits for the load event.
        function deferred(fn, args) {
            if (document.readyState === 'complete') return false;
            window.addEventListener('load', function () { fn.apply(null, args); });
            return true;
        }

        function OnFocus(id, label) {
            var b = byId(id);
            if (b.value === label) b.value = '';
            b.className = b.className.replace('watermark', '');
        }

        function OnBlur(id, label) {
            var b = byId(id);
            if (b.value === '') {
                b.value = label;
                if (b.className.indexOf('watermark') < 0) b.className += ' watermark';
            }
        }

        // Boxes come back from the server with the watermark class; it stays only on boxes showing their label.
        function markWatermarks() {
            var inputs = document.getElementsByTagName('input');
            for (var i = 0; i < inputs.length; i++) {
                var b = inputs[i], hf = byId('hf' + b.id + 'Default');
                if (hf && b.value !== hf.value) b.className = b.className.replace('watermark', '');
            }
        }

        // The boxes of the form; with addressOnly, the address boxes (those that reset the verified mark).
        function formBoxes(addressOnly) {
            var list = [], inputs = document.getElementsByTagName('input');
            for (var i = 0; i < inputs.length; i++) {
                var b = inputs[i], handlers = (b.getAttribute('onchange') || '') + (b.getAttribute('onkeypress') || '');
                if (b.id.indexOf('FIWTextBox') === 0 && (!addressOnly || /resetVerified|resetAll/.test(handlers))) list.push(b);
            }
            return list;
        }

        function markVerified() {
            var boxes = formBoxes(true);
            for (var i = 0; i < boxes.length; i++) {
                if (boxes[i].className.indexOf('verified') < 0) boxes[i].className += ' verified';
            }
        }

        // An address box changed: the address is no longer the verified one.
        function resetVerified() {
            var boxes = formBoxes(true);
            for (var i = 0; i < boxes.length; i++) boxes[i].className = boxes[i].className.replace(' verified', '');
        }

        // A new flat or premise is being typed: drop the verified mark, the warnings and the transferred lookup values.
        function resetAll() {
            resetVerified();
            showAmbiguities('');
            var inputs = document.getElementsByTagName('input');
            for (var i = 0; i < inputs.length; i++) {
                if (inputs[i].id.indexOf('FIWAddressTransferField') === 0) inputs[i].value = '';
                if (inputs[i].id.indexOf('warning') > 0) showWarning(inputs[i].id.replace('warning', ''), '');
            }
        }

        // Puts the record count (and the tab colour) on the header of results tab 'index'.
        function AddResultsCountToTabs(index, count, color) {
            if (deferred(AddResultsCountToTabs, arguments)) return;
            var tab = byId('__tab_TabControl_tabPanel' + index);
            if (!tab) return;
            tab = tab.getElementsByTagName('a')[0] || tab;
            var title = tab.getAttribute('data-title');
            if (title === null) { title = tab.innerHTML; tab.setAttribute('data-title', title); }
            tab.innerHTML = title + ' (' + count + ')';
            if (color) tab.style.color = color;
        }

        // Puts the value the server recased (the data transfer field) back into the box that posted back.
        function RecaseName(id, value) {
            if (deferred(RecaseName, arguments)) return;
            setBoxById(id.replace(/\$/g, '_'), value);
        }

        // After a ZIP change: town and state from the US addressing service ("City$ST", "Multiple" leaves a value to the user).
        function GetCityState() {
            if (deferred(GetCityState, arguments)) return;
            var zip = boxValue('Zip');
            if (!zip) return;
            PageMethods.GetCityState(zip, sessionId(), function (reply) {
                var tokens = reply.split('$');
                if (tokens.length > 1) {
                    if (tokens[0] !== 'Multiple') setBox('Town', tokens[0]);
                    if (tokens[1] !== 'Multiple') setBox('Region', tokens[1]);
                    showWarning('Zip', '');
                } else {
                    showWarning('Zip', reply);
                }
            });
        }

        // After an Address1 change: fills the ZIP, town and state left blank from the delivery-point lookup ("zip$dpv$city$state$street$").
        function GetAdrress1DPV(townLabel, regionLabel) {
            if (deferred(GetAdrress1DPV, arguments)) return;
            var zip = boxValue('Zip'), address1 = boxValue('Address1');
            var city = boxValue('Town', townLabel), state = boxValue('Region', regionLabel);
            if (!address1 || (!zip && !(city && state))) return;
            PageMethods.GetDPV(zip, address1, city, state, function (reply) {
                var tokens = reply.split('$');
                if (tokens.length > 3) {
                    if (!zip) setBox('Zip', tokens[0]);
                    if (!city) setBox('Town', tokens[2]);
                    if (!state) setBox('Region', tokens[3]);
                    showWarning('Address1', '');
                } else {
                    showWarning('Address1', reply);
                }
            });
        }

        // After an Address2 or state change: the whole address confirmed by the US addressing service.
        // Reply fields: dpv answer, zip, answer text, street, city, state, ... suite (15).
        function ConfirmAddress() {
            if (deferred(ConfirmAddress, arguments)) return;
            var zip = boxValue('Zip'), address1 = boxValue('Address1'), apt = boxValue('Address2');
            var city = boxValue('Town'), state = boxValue('Region');
            if (!address1) return;
            PageMethods.ConfirmAddress(zip, address1, apt, city, state, function (reply) {
                var tokens = reply.split('$');
                if (tokens.length > 15) {
                    setBox('Zip', tokens[1]);
                    setBox('Address1', tokens[3]);
                    setBox('Town', tokens[4]);
                    setBox('Region', tokens[5]);
                    setBox('Address2', tokens[15]);
                    showWarning('Address1', tokens[0] === 'N' ? tokens[2] : '');
                    if (tokens[0] !== 'N') markVerified();
                } else {
                    showWarning('Address1', reply);
                }
            });
        }

        // After a UK or rest-of-world lookup: copies the transferred address fields into the boxes.
        // A field moves only when the match level reaches its minimum; a country's address format
        // mapping ("FIWTextBoxX$field field#...") says which fields make up each box.
        function TransferAddressFields(country, result, status, matchLevel) {
            if (deferred(TransferAddressFields, arguments)) return;
            showAmbiguities(result === 'MultipleResultsFound' ? hiddenValue('FIWAddressTransferFieldAmbigList') : '');
            if (result !== 'Success' && result !== 'NeedMoreInfo') return;
            var names = hiddenValue('hfAvailableAddressFields').split(',');
            var levels = hiddenValue('hfMinTransferMatchLevels').split(',');
            var values = {};
            for (var i = 0; i < names.length; i++) {
                if (!names[i]) continue;
                if (matchLevel !== '' && parseInt(matchLevel, 10) < parseInt(levels[i] || '0', 10)) continue;
                values[names[i].toLowerCase()] = hiddenValue('FIWAddressTransferField' + names[i]);
            }
            var mappings = hiddenValue('hf' + country + 'AddressTransferMappings');
            if (mappings) {
                var pairs = mappings.split('#');
                for (var p = 0; p < pairs.length; p++) {
                    var pair = pairs[p].split('$'), fields = (pair[1] || '').split(/[\s,]+/), parts = [];
                    for (var f = 0; f < fields.length; f++) {
                        var v = values[fields[f].toLowerCase()];
                        if (v) parts.push(v);
                    }
                    if (parts.length) setBoxById(pair[0], parts.join(' ')); else clearBox(pair[0]);
                }
            } else {
                for (var name in values) {
                    for (var n = 0; n < names.length; n++) {
                        if (names[n].toLowerCase() === name) setBox(names[n], values[name]);
                    }
                }
            }
            if (status === 'v' || status === 'c') markVerified();
        }

        // The ambiguities of a lookup ("key$index$text;...") fill the selector's list; picking one
        // looks the address up again, refined by that pick ("key$index").
        function showAmbiguities(list) {
            var select = byId('dd_ambiguity');
            if (!select) return;
            select.options.length = 0;
            select.style.display = list ? 'inline' : 'none';
            if (!list) return;
            select.options.add(new Option('Select an address...', ''));
            var items = list.split(';');
            for (var i = 0; i < items.length; i++) {
                var parts = items[i].split('$');
                if (parts.length > 2) select.options.add(new Option(parts.slice(2).join('$'), parts[0] + '$' + parts[1]));
            }
            select.onchange = function () { if (select.value) byId('btn_AddressingServiceSelector').click(); };
        }

        function hideConfirmation(id) {
            byId(id).style.display = 'none';
        }

        // Add New: hands the new entry (entity type, parent account, entered values) to the hosting window.
        function NewEntry() {
            var entry = { entitytype: hiddenValue('hfNewEntityType'), parentaccountid: hiddenValue('hfParentAccountID'),
                          parentaccountname: hiddenValue('hfParentAccountName') };
            if (!entry.entitytype) { alert('Please choose how the new entry is added.'); return; }
            var boxes = formBoxes(false);
            for (var i = 0; i < boxes.length; i++) entry[boxes[i].id.substring(10)] = boxValue(boxes[i].id.substring(10));
            var host = window.opener || window.parent;
            if (host && host !== window) host.postMessage(entry, '*');
            hideConfirmation('divFIWAddNewContainer');
        }

        function showProgress(busy) {
            var moving = byId('movingLogo'), still = byId('staticLogo');
            if (moving && still) { moving.style.display = busy ? 'block' : 'none'; still.style.display = busy ? 'none' : 'block'; }
        }

        function pageLoad() {
            markWatermarks();
            var prm = Sys.WebForms.PageRequestManager.getInstance();
            if (!prm.fiwHooked) {
                prm.fiwHooked = true;
                prm.add_beginRequest(function () { showProgress(true); });
                prm.add_endRequest(function () { showProgress(false); });
            }
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="scriptmanager1" runat="server" EnablePageMethods="true" />
    </form>
</body>
</html>
