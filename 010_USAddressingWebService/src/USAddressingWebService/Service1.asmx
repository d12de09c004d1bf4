<%@ WebService Language="C#" Class="USAddressingWebService.Service1" %>
