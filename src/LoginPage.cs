/*
 * Builds a login form into the given root and, when AuthAPI.Login succeeds, clears the root and
 * navigates to ShowcasePage. Change callbacks on the two fields copy typed text into private
 * fields, which the button's click handler reads. A failed login writes a message into the red
 * error label.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEditor;
using UnityEngine.Networking;
using Unity.EditorCoroutines.Editor;
using UnityEditor.VersionControl;

public class LoginPage : IValnevoPage
{
    public ValnevoState state { get; set; }
    /// <summary>
    /// Stays null until the user types, because only the field's change callback sets it.
    /// </summary>
    private string username;
    private string password;
    private string errorMessage = "";

    public void BuildUI(Valnevo valnevo, VisualElement root)
    {
        root.AddToClassList("page-root");

        Label titleLabel = new Label("Login to Valnevo");
        titleLabel.AddToClassList("title-label");
        root.Add(titleLabel);

        TextField usernameField = new TextField("Username");
        usernameField.RegisterValueChangedCallback(evt => username = evt.newValue);
        root.Add(usernameField);

        TextField passwordField = new TextField("Password");
        passwordField.isPasswordField = true;
        passwordField.RegisterValueChangedCallback(evt => password = evt.newValue);
        root.Add(passwordField);

        Label errorLabel = new Label();
        errorLabel.style.color = new StyleColor(Color.red);
        errorLabel.style.fontSize = 12;
        errorLabel.style.marginBottom = 10;
        // Shows whatever errorMessage held when the UI was built, so a rebuilt page starts with
        // the last failure text.
        errorLabel.text=errorMessage;
        root.Add(errorLabel);

        Button loginButton = new Button();
        loginButton.AddToClassList("button");
        loginButton.text="Login";
        loginButton.clicked += () =>
        {
            // Only the field is reset here; the label keeps its old text until the next failure
            // overwrites it.
            errorMessage = ""; 
            EditorCoroutineUtility.StartCoroutineOwnerless(
                AuthAPI.Login(
                    username, 
                    password, 
                    (response) =>
                    {
                        // Removes the login controls from the root before handing off to
                        // ShowcasePage.
                        root.Clear();
                        valnevo.NavigateTo(new ShowcasePage());
                    },
                    (error) =>
                    {
                        Debug.LogError("Login failed.");
                        errorMessage = "Invalid username or password";
                        errorLabel.text = errorMessage;
                    }
                )
            );
        };

        root.Add(loginButton);
    }

    public void OnDisable() {}
}
