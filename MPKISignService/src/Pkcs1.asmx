<%@ WebService Language="C#" Class="MPKISignService.Pkcs1" %>
