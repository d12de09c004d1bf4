<%@ Application Language="C#" Inherits="valsaDex.Global" %>
