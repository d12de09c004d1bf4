<%@ WebService Language="C#" CodeBehind="Service1.asmx.cs" Class="lanvaTro2Service.Service1" %>
