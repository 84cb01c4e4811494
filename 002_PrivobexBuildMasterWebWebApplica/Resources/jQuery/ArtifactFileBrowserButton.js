// The artifact's "browse" button: ArtifactFileBrowserButton.Initialize({ applicationId, releaseNumber,
// buildNumber, artifactName, elementId }) makes the button (elementId) show the artifact's file tree
// below it (see inedobm_filetree.js).
var ArtifactFileBrowserButton = {
    Initialize: function (args) {
        $(function () {
            var $button = $('#' + args.elementId), $tree = null;
            $button.on('click', function () {
                if ($tree) { $tree.toggle(); return false; }
                $tree = $('<div class="artifact-file-tree"></div>').insertAfter($button);
                $tree.inedobm_artifactfiletreebrowser({ ApplicationId: args.applicationId, ReleaseNumber: args.releaseNumber, BuildNumber: args.buildNumber, ArtifactName: args.artifactName });
                return false;
            });
        });
    }
};
