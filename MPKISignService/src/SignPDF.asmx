<%@ WebService Language="C#" Class="MPKISignService.SignPDF" %>
