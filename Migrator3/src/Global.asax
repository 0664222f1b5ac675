<%@ Application Codebehind="Global.asax.cs" Inherits="Migrator3.MvcApplication" Language="C#" %>
