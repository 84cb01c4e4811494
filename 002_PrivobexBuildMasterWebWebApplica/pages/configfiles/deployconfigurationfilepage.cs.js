// DeployConfigurationFilePage: whenever the server, instance or version changes, asks args.previewUrl
// for the file as it would be deployed ({ success, preview, filePath, fileName }, or the errors) and
// shows it; the last deployment's folder and name fill the path fields when they are empty.
function BmDeployConfigurationFilePage_Init(args) {
    function preview() {
        var server = $(args.ddlServer).val(), instance = $(args.ddlInstance).val(), version = $(args.ddlVersion).val();
        if (!server || !instance || !version) return;
        $.ajax({ url: args.previewUrl, type: 'POST', dataType: 'json', data: { configFileId: args.configFileId, instanceName: instance, serverId: server, versionNumber: version } })
            .done(function (r) {
                r = r || {};
                $(args.ctlPreview).text(r.success ? r.preview : (r.errors || ['The file could not be previewed.']).join('\n'));
                if (r.filePath && !$(args.txtDeployPath).val()) $(args.txtDeployPath).val(r.filePath);
                if (r.fileName && !$(args.txtFileName).val()) $(args.txtFileName).val(r.fileName);
            })
            .fail(function (xhr) { $(args.ctlPreview).text(xhr.responseText || 'The file could not be previewed.'); });
    }
    $(args.ddlServer + ',' + args.ddlInstance + ',' + args.ddlVersion).on('change', preview);
    preview();
}
