// The artifact's "browse" button: ArtifactFileBrowserButton.Initialize({ applicationId, releaseNumber,
// buildNumber, artifactName, elementId }) makes the button (elementId) show or hide the artifact's file
// tree that the page writes (the .artifact-file-tree element, see inedobm_filetree.js).
var ArtifactFileBrowserButton = {
    Initialize: function (args) {
        $(function () {
            var $tree = $('.artifact-file-tree').hide();
            $('#' + args.elementId).on('click', function () {
                $tree.toggle();
                return false;
            });
        });
    }
};
