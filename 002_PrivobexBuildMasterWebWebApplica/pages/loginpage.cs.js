// LogInPage: "Log In as Admin/Admin" fills in the default account and signs in with it.
$(function () {
    $('#auto-login').on('click', function () {
        $('#login-user').val('Admin');
        $('#login-password').val('Admin');
        return PrivobexWeb.postBack('login-button');
    });
    $('#login-user, #login-password').on('keydown', function (e) {
        if (e.which === 13) return PrivobexWeb.postBack('login-button');
    });
});
