<%@ WebService Language="C#" Class="MPKISignService.VerifyPDF" %>
